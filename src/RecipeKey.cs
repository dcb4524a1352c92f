/*
 * Wraps a uint index as a recipe key whose equality, ordering and hash all come from that index
 * alone, with 0 treated as invalid.
 */
using System;

public struct RecipeKey : IComparable<RecipeKey>, IEquatable<RecipeKey>
{
   public uint Index { get; private set; }

   public bool IsValid
   {
      get
      {
         // default(RecipeKey) has index 0, so a key that was never set reads as invalid.
         return this.Index > 0U;
      }
   }

   public RecipeKey(uint index)
   {
      this.Index = index;
   }

   public int CompareTo(RecipeKey other)
   {
      return this.Index.CompareTo(other.Index);
   }

   public bool Equals(RecipeKey other)
   {
      return this.Index == other.Index;
   }

   public override bool Equals(object obj)
   {
      return obj is RecipeKey && this.Equals((RecipeKey)obj);
   }


   public override int GetHashCode()
   {
      return this.Index.GetHashCode();
   }

   public static bool operator ==(RecipeKey left, RecipeKey right)
   {
      return left.Index == right.Index;
   }

   public static bool operator !=(RecipeKey left, RecipeKey right)
   {
      return left.Index != right.Index;
   }
}
