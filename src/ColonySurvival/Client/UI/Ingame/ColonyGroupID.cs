namespace ColonySurvival.Client.UI.Ingame
{
    /// <summary>
    /// Identifies a colony group: the colonies that share a stockpile, points and science.
    /// </summary>
    public struct ColonyGroupID
    {
        public int Value;

        public ColonyGroupID(int value)
        {
            Value = value;
        }

        public static bool operator ==(ColonyGroupID a, ColonyGroupID b) => a.Value == b.Value;

        public static bool operator !=(ColonyGroupID a, ColonyGroupID b) => a.Value != b.Value;

        public override bool Equals(object obj) => obj is ColonyGroupID other && other.Value == Value;

        public override int GetHashCode() => Value;
    }
}
