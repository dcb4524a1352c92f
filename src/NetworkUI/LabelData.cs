/*
 * Holds one label's colour, text, alignment, font size limit and localization mode, with a byte
 * form for sending it over the network and a way to resolve its display text.
 */
using Welremex;
using Welremex.JSON;
using Welremex.UI.Localization;
using System;
using TMPro;
using UnityEngine;

namespace NetworkUI
{
    //LabelData is used to rebuild text and colour on the client side. It should remain a byval parameter
    public struct LabelData
    {
        public Color color;
        public string text;
        public ELabelAlignment alignment;
        public int maxFontSize;

        public ELocalizationType localizationType;
        public enum ELocalizationType : byte
        {
            None,
            Sentence,
            Type,
            TypeUse
        }

        /// <summary>
        /// Reads fields in the order WriteTo writes them: four colour floats, then text, then
        /// alignment and max font size as variable ints, then the localization byte. The two
        /// methods must change together.
        /// </summary>
        public LabelData(ByteReader reader)
        {
            color = new Color(reader.ReadF32(), reader.ReadF32(), reader.ReadF32(), reader.ReadF32());
            text = reader.ReadString();
            alignment = (ELabelAlignment)reader.ReadVariableInt();
            maxFontSize = reader.ReadVariableInt();
            localizationType = (ELocalizationType)reader.ReadU8();
        }

        /// <summary>
        /// Stores every colour channel as -1, the same colour the ELabelAlignment overload without
        /// a colour passes on. Only three anchors map directly; any other TextAnchor, such as
        /// UpperCenter or LowerLeft, becomes MiddleLeft.
        /// </summary>
        public LabelData(string text, TextAnchor alignment, int maxFont, ELocalizationType localizationType)
        {
			this.color = new Color(-1, -1, -1, -1);
            this.text = text;
            switch (alignment)
            {
                case TextAnchor.UpperLeft:
                    this.alignment = ELabelAlignment.UpperLeft;
                    break;
                case TextAnchor.MiddleCenter:
                    this.alignment = ELabelAlignment.MiddleCenter;
                    break;
                case TextAnchor.MiddleRight:
                    this.alignment = ELabelAlignment.MiddleRight;
                    break;
                default:
                    this.alignment = ELabelAlignment.MiddleLeft;
                    break;
            }
            maxFontSize = maxFont;
            this.localizationType = localizationType;
        }

        /// <summary>
        /// Uses the same anchor mapping as the overload above, but with a caller-given colour and
        /// defaults of 16 for the font limit and Sentence for localization.
        /// </summary>
        public LabelData(string text, Color color, TextAnchor alignment, int maxFont = 16, ELocalizationType localizationType = ELocalizationType.Sentence)
        {
            this.color = color;
            this.text = text;
            switch (alignment)
            {
                case TextAnchor.UpperLeft:
                    this.alignment = ELabelAlignment.UpperLeft;
                    break;
                case TextAnchor.MiddleCenter:
                    this.alignment = ELabelAlignment.MiddleCenter;
                    break;
                case TextAnchor.MiddleRight:
                    this.alignment = ELabelAlignment.MiddleRight;
                    break;
                default:
                    this.alignment = ELabelAlignment.MiddleLeft;
                    break;
            }
            maxFontSize = maxFont;
            this.localizationType = localizationType;
        }

        public LabelData(
		        string text,
				ELabelAlignment alignment = ELabelAlignment.Default,
		        int maxFont = 16,
		        ELocalizationType localizationType = ELocalizationType.Sentence)
                : this(text, new Color(-1, -1, -1, -1), alignment, maxFont, localizationType)
        {

        }

        /// <summary>
        /// Takes an ELabelAlignment as is, without the TextAnchor mapping the other overloads
        /// apply.
        /// </summary>
        public LabelData(
            string text,
            Color color,
            ELabelAlignment alignment = ELabelAlignment.Default,
            int maxFontSize = 16,
            ELocalizationType localizationType = ELocalizationType.Sentence)
        {
            this.localizationType = localizationType;
            this.color = color;
            this.text = text;
            this.alignment = alignment;
            this.maxFontSize = maxFontSize;
        }

		/// <summary>
		/// Default has no counterpart and maps to MidlineLeft; every other value is cast straight
		/// across, so ELabelAlignment members must keep the numbers of the TextAlignmentOptions
		/// values they stand for.
		/// </summary>
		public TextAlignmentOptions ProAlignment => alignment == ELabelAlignment.Default ? TextAlignmentOptions.MidlineLeft : (TextAlignmentOptions)alignment;

		/// <summary>
		/// None and any unlisted value return text unchanged. Sentence uses text as a translation
		/// key, while Type and TypeUse treat text as an item type name and look up its index first.
		/// </summary>
		public string GetLocalizedText()
        {
            switch (localizationType)
            {
                case ELocalizationType.None:
                    return text;
                case ELocalizationType.Sentence:
                    return Locale.GetTranslation(text);
                case ELocalizationType.Type:
                    return Locale.GetTypeTranslation(ItemTypes.IndexLookup.GetIndex(text));
                case ELocalizationType.TypeUse:
                    return Locale.GetTypeUse(ItemTypes.IndexLookup.GetIndex(text));
                default:
                    return text;
            }
        }

        public void WriteTo(ByteBuilder b)
        {
            b.Write(color.r);
            b.Write(color.g);
            b.Write(color.b);
            b.Write(color.a);
            b.Write(text);
            b.WriteVariable((int) alignment);
            b.WriteVariable(maxFontSize);
            // ELocalizationType has a byte base type, so every value fits this single byte.
            b.Write((byte) localizationType);
        }
    }
}
