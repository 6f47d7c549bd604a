/*
 * Defines DisplayItem, a flat record of nine settable fields, and a helper that reports whether an
 * item type is one of the category kinds. Equality is by value: `==`, `!=` and Equals all compare
 * every field, and GetHashCode folds in the same nine fields, so it agrees with that equality. The
 * copy constructor duplicates an item field by field.
 */
namespace Tormero.Core
{
	public static class DisplayItemTypeExtensions
	{
		/// <summary>
		/// Returns true for the nine `*CATEGORY` members listed and false for every other type,
		/// including Unknown.
		/// </summary>
		public static bool IsCategory(this DisplayItemType itemType)
		{
			switch (itemType)
			{
				case DisplayItemType.CATEGORY:
				case DisplayItemType.PICTURE_CATEGORY:
				case DisplayItemType.ORIENTATION_CATEGORY:
				case DisplayItemType.LINE_TERMS_CATEGORY:
				case DisplayItemType.STATION_CATEGORY:
				case DisplayItemType.PROJECT_CATEGORY:
				case DisplayItemType.OBSERVATION_CATEGORY:
				case DisplayItemType.NOTE_CATEGORY:
				case DisplayItemType.SENSOR_CATEGORY:
					return true;
				default:
					return false;
			}
		}
	}

	public class DisplayItem
	{
		//MARK: public members
		public DisplayItemType Type { get; set; }
		public string Label { get; set; }
		public string Text { get; set; }
		public uint RecordID { get; set; }
		public string Summary { get; set; }
		public uint Indent { get; set; }
		public string PointName { get; set; }
		public string LinkedFile { get; set; }
		public DisplayItemState State { get; set; }

		/// <summary>
		/// Starts every item as an Unknown type with null strings, zero numbers and a None state,
		/// so a fresh item equals any other fresh item.
		/// </summary>
		public DisplayItem()
		{
			Type = DisplayItemType.Unknown;
			Label = null;
			Text = null;
			RecordID = 0;
			Summary = null;
			Indent = 0;
			PointName = null;
			LinkedFile = null;
			State = DisplayItemState.None;
		}


		/// <summary>
		/// Throws NullReferenceException when item is null, because the first step already reads
		/// item.Type. The strings are shared references, which is harmless because strings are
		/// immutable.
		/// </summary>
		public DisplayItem(DisplayItem item)
		{
			Type = item.Type;
			Label = item.Label;
			Text = item.Text;
			RecordID = item.RecordID;
			Summary = item.Summary;
			Indent = item.Indent;
			PointName = item.PointName;
			LinkedFile = item.LinkedFile;
			State = item.State;
		}

		//MARK: comparison
		public static bool operator == (DisplayItem a, DisplayItem b)
		{
			// If both are null, or both are same instance, return true.
			if (System.Object.ReferenceEquals(a, b))
			{
				return true;
			}

			// If one is null, but not both, return false.
			if (((object)a == null) || ((object)b == null))
			{
				return false;
			}

			// String `==` compares contents, so two items built separately with the same text are
			// equal, and two null strings also count as equal.
			return
				a.Type == b.Type &&
				a.Label == b.Label &&
				a.Text == b.Text &&
				a.RecordID == b.RecordID &&
				a.Summary == b.Summary &&
				a.Indent == b.Indent &&
				a.PointName == b.PointName &&
				a.LinkedFile == b.LinkedFile &&
				a.State == b.State;
		}

		public override bool Equals(object obj)
		{
			// A non-DisplayItem argument becomes null through `as`, so it compares unequal to this
			// non-null instance.
			return this == (obj as DisplayItem);			
		}
		public static bool operator != (DisplayItem a, DisplayItem b)
		{
			return !(a == b);
		}

		/// <summary>
		/// Combines the hashes of every field that equality compares, so equal items hash alike
		/// in dictionaries and sets.
		/// </summary>
		public override int GetHashCode()
		{
			// Lets the multiply-add wrap on overflow instead of throwing in a checked build.
			unchecked
			{
				int hash = 17;
				hash = hash * 31 + Type.GetHashCode();
				// A null string adds 0, which keeps null fields consistent with equality, where
				// two nulls count as equal.
				hash = hash * 31 + (Label != null ? Label.GetHashCode() : 0);
				hash = hash * 31 + (Text != null ? Text.GetHashCode() : 0);
				hash = hash * 31 + RecordID.GetHashCode();
				hash = hash * 31 + (Summary != null ? Summary.GetHashCode() : 0);
				hash = hash * 31 + Indent.GetHashCode();
				hash = hash * 31 + (PointName != null ? PointName.GetHashCode() : 0);
				hash = hash * 31 + (LinkedFile != null ? LinkedFile.GetHashCode() : 0);
				hash = hash * 31 + State.GetHashCode();
				return hash;
			}
		}
	}
}
