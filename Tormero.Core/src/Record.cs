/*
 * A displayable record with a type, label, text, ID, summary, field list and deleted flag.
 * ToRecordItem flattens it into one DisplayItem row.
 */
using System;
using System.Collections.Generic;

namespace Tormero.Core
{
	public class Record
	{
		public DisplayItemType Type{ get; set;}
		public string Label { get; set;}
		public string Text { get; set;}

		public uint RecordID { get; set;}
		public string Summary { get; set; }
		public List<DisplayItem> Fields { get; set;}
		public bool Deleted { get; set; }

		/// <summary>
		/// Label and Summary start as null and Text starts empty, and the record is not marked
		/// deleted.
		/// </summary>
		public Record()
		{
			Type = DisplayItemType.Unknown;
			RecordID = 0;
			Label = null;
			Text = "";
			Summary = null;
			Fields = new List<DisplayItem>();
			Deleted = false;
		}

		public DisplayItem ToRecordItem(uint indent = 0)
		{
			// Fields are not carried into the row. The Deleted flag becomes the row's Deleted or
			// Normal state.
			return new DisplayItem() { Type = Type, Label = Label, Text = Text, RecordID = RecordID, Summary = Summary, Indent = indent, State = Deleted ? DisplayItemState.Deleted : DisplayItemState.Normal };
		}
		
	}
}
