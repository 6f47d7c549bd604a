/*
 * Models a grid of pixel columns and repaints it from a shared color profile and option set. The
 * constructor builds the columns and subscribes Update to the options' change event, so an option
 * change triggers a repaint. Update lets each column color itself first. Then, if the frame is
 * enabled, it overwrites the border pixels with the frame color.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TormeRo
{
    public class PixelMatrix
    {
        public List<Column> Columns { get; set; }
        public MatrixColors ColorProfile { get; set; }
        public MatrixOptions Options { get; set; }

        public PixelMatrix(byte ColumnsCount, byte RowsCount)
        {
            ColorProfile = new MatrixColors();
            Columns = new List<Column>();
            Options = new MatrixOptions();
            Options.OptionChanged += new MatrixOptions.OptionChangedEventHandler(Update);
            for (byte i = 0; i < ColumnsCount; i++)
            {
                Column newCol = new Column(RowsCount);
                // With RowsCount 16, this starts the last active pixel at 13 and the peak pixel at
                // 14.
                newCol.LastActivePixel = (byte)(RowsCount - 3);
                newCol.PeakPixel = (byte)(RowsCount - 2);
                Columns.Add(newCol);
            }
        }
        /// <summary>
        /// Values are copied into the existing profile instead of replacing it, so anything holding
        /// or listening to ColorProfile keeps working. Each color that actually changes raises its
        /// own notification.
        /// </summary>
        public void SetColorProfile(MatrixColors NewColors)
        {
            ColorProfile.LowZone = NewColors.LowZone;
            ColorProfile.MiddleZone = NewColors.MiddleZone;
            ColorProfile.HighZone = NewColors.HighZone;
            ColorProfile.Peak = NewColors.Peak;
            ColorProfile.Background = NewColors.Background;
            ColorProfile.Frame = NewColors.Frame;
        }
        public void SetOptions(MatrixOptions NewOptions)
        {
            Options.MiddleZoneStart = NewOptions.MiddleZoneStart;
            Options.MiddleZoneEnd = NewOptions.MiddleZoneEnd;
            Options.IsBackgroundEnabled = NewOptions.IsBackgroundEnabled;
            Options.IsFrameEnabled = NewOptions.IsFrameEnabled;
        }
        public void Update()
        {
            foreach (Column currentColumn in Columns)
            {
                currentColumn.Update(ColorProfile, Options);
            }
            // The frame is painted after the columns, so it overwrites their edge pixels.
            if (Options.IsFrameEnabled)
                ShowFrame();
        }
        private void ShowFrame()
        {
            // This needs at least one column. The first column's height is also used for the last
            // column, and the constructor gives all columns that same height.
            for (byte i = 0; i < Columns[0].Pixels.Count; i++)
            {
                Columns[0].Pixels[i].Color = ColorProfile.Frame;
                Columns[(Columns.Count)-1].Pixels[i].Color = ColorProfile.Frame;
            }
            foreach (Column currentColumn in Columns)
            {
                currentColumn.Pixels[0].Color = ColorProfile.Frame;
                currentColumn.Pixels[(currentColumn.Pixels.Count) - 1].Color = ColorProfile.Frame;
            }

        }

    }

}
