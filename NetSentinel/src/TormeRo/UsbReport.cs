/*
 * Builds the 64-byte HID reports that carry the matrix and column settings, and converts colours
 * between "#RRGGBB" text and the three bytes stored in a report. Each builder returns a new zeroed
 * array with a fixed header: report ID, command and subcommand. The data then starts at byte 4, at
 * fixed offsets. The report length matches the 64 bytes that USB_device.Write sends, so a
 * builder's result can be passed to it directly.
 */
using System;

namespace TormeRo
{
    /// <summary>
    /// The 64-byte HID reports the window exchanges with the analyser: their layout, and the
    /// matrix and column settings packed into them for writing.
    /// </summary>
    public static class UsbReport
    {
        internal const uint USB_PACKET_SIZE = 64;

        /// <summary>
        /// Header layout: byte 0 is the report ID, byte 1 the command, byte 2 the subcommand, byte
        /// 3 the first column (column reports only), and the payload starts at byte 4.
        /// </summary>
        internal const byte USB_REPORT_ID    = 0x01;
        internal const byte USB_CMD_POS      = 1;
        internal const byte USB_SUBCMD_POS   = 2;
        internal const byte USB_COLUMN_POS   = 3;
        internal const byte USB_DATA_POS     = 4;

        internal const byte USB_CMD_WRITE    = 0x00;
        internal const byte USB_CMD_READ     = 0x01;
        internal const byte USB_SUBCMD_FIRMWARE  = 0x00;
        internal const byte USB_SUBCMD_MATRIX_SET = 0x01;
        internal const byte USB_SUBCMD_COLUMN_SET = 0x02;

        internal const byte MATRIX_LOW_COLOR_SIZE            = 3;
        internal const byte MATRIX_MIDDLE_COLOR_SIZE         = 3;
        internal const byte MATRIX_HIGH_COLOR_SIZE           = 3;
        internal const byte MATRIX_PEAK_COLOR_SIZE           = 3;
        internal const byte MATRIX_BACKGROUND_SIZE           = 3;
        internal const byte MATRIX_FRAME_COLOR_SIZE          = 3;
        internal const byte MATRIX_MIDDLE_ZONE_START_SIZE    = 1;
        internal const byte MATRIX_MIDDLE_ZONE_END_SIZE      = 1;
        internal const byte MATRIX_SHOW_OPTIONS_SIZE         = 1;

        /// <summary>
        /// Each offset is the previous offset plus the previous size. For example, frame colour 15
        /// + 3 = 18 is the middle zone start. The six colours take payload bytes 0..17, which are
        /// report bytes 4..21; the options byte lands at report byte 24.
        /// </summary>
        internal const byte MATRIX_LOW_COLOR_OFFSET          = 0;
        internal const byte MATRIX_MIDDLE_COLOR_OFFSET       = 3;
        internal const byte MATRIX_HIGH_COLOR_OFFSET         = 6;
        internal const byte MATRIX_PEAK_COLOR_OFFSET         = 9;
        internal const byte MATRIX_BACKGROUND_OFFSET         = 12;
        internal const byte MATRIX_FRAME_COLOR_OFFSET        = 15;
        internal const byte MATRIX_MIDDLE_ZONE_START_OFFSET  = 18;
        internal const byte MATRIX_MIDDLE_ZONE_END_OFFSET    = 19;
        internal const byte MATRIX_SHOW_OPTIONS_OFFSET       = 20;

        internal const byte COLUMN_FREQ_START_SIZE           = 2;
        internal const byte COLUMN_FREQ_END_SIZE             = 2;
        internal const byte COLUMN_MULTIPLIER_SIZE           = 4;
        internal const byte COLUMN_SETTINGS_SIZE             = 8;

        /// <summary>
        /// One column record is 2 + 2 + 4 = 8 bytes, and column i of a report starts at payload
        /// byte i * 8. Four columns fill payload bytes 0..31.
        /// </summary>
        internal const byte COLUMN_FREQ_START_OFFSET         = 0;
        internal const byte COLUMN_FREQ_END_OFFSET           = 2;
        internal const byte COLUMN_MULTIPLIER_OFFSET         = 4;
        internal const byte COLUMNS_PER_EEPROM_PAGE          = 4;

/*************************************************************************************/
        
        internal const byte BACKGROUND_OPTION    = 0x01;
        /// <summary>
        /// Show options are bit flags in one byte: background alone gives 0x01, frame alone 0x02,
        /// both 0x03, which equals OPTIONS_MASK.
        /// </summary>
        internal const byte FRAME_OPTION         = 0x02;
        internal const byte OPTIONS_MASK         = 0x03;
        internal const byte ColorStringLength    = 7;

        /// <summary>
        /// Multipliers are sent as fixed point with four decimal places: "2.5" becomes 25000. The
        /// cast truncates, so digits past the fourth decimal are dropped.
        /// </summary>
        internal const uint UINT_FLOAT_MULTIPLIER        = 10000;

        /// <summary>
        /// Посылка с настройками матрицы: цвета зон, средняя зона и опции показа.
        /// </summary>
        public static byte[] MatrixSet(PixelMatrix Matrix_18x14)
        {
            byte[] ByteArray = new byte[USB_PACKET_SIZE];
            ByteArray[0] = USB_REPORT_ID;
            ByteArray[USB_CMD_POS] = USB_CMD_WRITE;
            ByteArray[USB_SUBCMD_POS] = USB_SUBCMD_MATRIX_SET;

            byte[] GRBArray = new byte[3];

            // Each colour string is converted and its three bytes are copied at USB_DATA_POS plus
            // the zone's offset.
            GRBArray = RGBColorStringToGRBArray(Matrix_18x14.ColorProfile.LowZone);
            for (byte i = 0; i < MATRIX_LOW_COLOR_SIZE; i++) 
                ByteArray[USB_DATA_POS + MATRIX_LOW_COLOR_OFFSET + i] = GRBArray[i];

            GRBArray = RGBColorStringToGRBArray(Matrix_18x14.ColorProfile.MiddleZone);
            for (byte i = 0; i < MATRIX_MIDDLE_COLOR_SIZE; i++) 
                ByteArray[USB_DATA_POS + MATRIX_MIDDLE_COLOR_OFFSET + i] = GRBArray[i];
            
            GRBArray = RGBColorStringToGRBArray(Matrix_18x14.ColorProfile.HighZone);
            for (byte i = 0; i < MATRIX_HIGH_COLOR_SIZE; i++) 
                ByteArray[USB_DATA_POS + MATRIX_HIGH_COLOR_OFFSET + i] = GRBArray[i];

            GRBArray = RGBColorStringToGRBArray(Matrix_18x14.ColorProfile.Peak);
            for (byte i = 0; i < MATRIX_PEAK_COLOR_SIZE; i++) 
                ByteArray[USB_DATA_POS + MATRIX_PEAK_COLOR_OFFSET + i] = GRBArray[i];

            GRBArray = RGBColorStringToGRBArray(Matrix_18x14.ColorProfile.Background);
            for (byte i = 0; i < MATRIX_BACKGROUND_SIZE; i++) 
                ByteArray[USB_DATA_POS + MATRIX_BACKGROUND_OFFSET + i] = GRBArray[i];

            GRBArray = RGBColorStringToGRBArray(Matrix_18x14.ColorProfile.Frame);
            for (byte i = 0; i < MATRIX_FRAME_COLOR_SIZE; i++) 
                ByteArray[USB_DATA_POS + MATRIX_FRAME_COLOR_OFFSET + i] = GRBArray[i];

            // Middle zone bounds are copied as single raw bytes.
            ByteArray[USB_DATA_POS + MATRIX_MIDDLE_ZONE_START_OFFSET] = Matrix_18x14.Options.MiddleZoneStart;
            ByteArray[USB_DATA_POS + MATRIX_MIDDLE_ZONE_END_OFFSET] = Matrix_18x14.Options.MiddleZoneEnd;

            // The options byte is zeroed and then built up with OR, so each enabled option adds
            // its own bit.
            ByteArray[USB_DATA_POS + MATRIX_SHOW_OPTIONS_OFFSET] = 0x00;
            if (Matrix_18x14.Options.IsBackgroundEnabled)
                ByteArray[USB_DATA_POS + MATRIX_SHOW_OPTIONS_OFFSET] |= BACKGROUND_OPTION;
            if (Matrix_18x14.Options.IsFrameEnabled)
                ByteArray[USB_DATA_POS + MATRIX_SHOW_OPTIONS_OFFSET] |= FRAME_OPTION;

            return ByteArray;
        }

        /// <summary>
        /// Посылка с настройками столбцов: по 4 столбца, начиная со StartColumn; места за
        /// последним столбцом матрицы остаются нулевыми.
        /// </summary>
        public static byte[] ColumnSet(PixelMatrix Matrix_18x14, byte StartColumn)
        {
            byte[] ByteArray = new byte[USB_PACKET_SIZE];
            ByteArray[0] = USB_REPORT_ID;
            ByteArray[USB_CMD_POS] = USB_CMD_WRITE;
            ByteArray[USB_SUBCMD_POS] = USB_SUBCMD_COLUMN_SET;
            // Byte 3 tells the receiver which column the first of the four records belongs to.
            ByteArray[USB_COLUMN_POS] = StartColumn;

            for (byte i = 0; i < COLUMNS_PER_EEPROM_PAGE; i++)
            {
                // сначала запихаем индекс начала
                uint FreqIndex = (uint)Matrix_18x14.Columns[StartColumn + i].FreqIndexStart + 1;
                // Frequency indices are stored one higher than held, low byte first. For example,
                // FreqIndexStart 299 is sent as 300 = 0x012C, giving bytes 0x2C, 0x01.
                ByteArray[USB_DATA_POS + i * COLUMN_SETTINGS_SIZE] = (byte)FreqIndex;
                ByteArray[USB_DATA_POS + 1 + i * COLUMN_SETTINGS_SIZE] = (byte)(FreqIndex >> 8);
                
                // потом запихаем индекс конца
                FreqIndex = (uint)Matrix_18x14.Columns[StartColumn + i].FreqIndexEnd + 1;
                ByteArray[USB_DATA_POS + COLUMN_FREQ_END_OFFSET + i * COLUMN_SETTINGS_SIZE] = (byte)FreqIndex;
                ByteArray[USB_DATA_POS + 3 + i * COLUMN_SETTINGS_SIZE] = (byte)(FreqIndex >> 8);
                
                // наконец, надо воткнуть множитель
                // конвертируем множитель, сохраненный как строку в uint, умножив его на 10000
                uint Mul = (uint)(float.Parse(Matrix_18x14.Columns[StartColumn + i].Multiplier) * UINT_FLOAT_MULTIPLIER);
                ByteArray[USB_DATA_POS + COLUMN_MULTIPLIER_OFFSET + i * COLUMN_SETTINGS_SIZE] = (byte)Mul;
                ByteArray[USB_DATA_POS + 5 + i * COLUMN_SETTINGS_SIZE] = (byte)(Mul >> 8);
                ByteArray[USB_DATA_POS + 6 + i * COLUMN_SETTINGS_SIZE] = (byte)(Mul >> 16);
                ByteArray[USB_DATA_POS + 7 + i * COLUMN_SETTINGS_SIZE] = (byte)(Mul >> 24);
                
                // 18-й столбец последний: дальше столбцов нет
                if (StartColumn + i == Matrix_18x14.Columns.Count - 1)
                {
                    break;
                }
            }
            return ByteArray;
        }

        /// <summary>
        /// "Перелопачивает" исходную строку с RGB в строку с выражением GRB.
        /// </summary>
        internal static byte[] RGBColorStringToGRBArray(string RGBColorString)
        {
            // Substring(1) drops the leading '#', and the six hex digits parse to 0x00RRGGBB.
            uint reversedcolor = uint.Parse(RGBColorString.Substring(1),System.Globalization.NumberStyles.HexNumber);
            byte[] GRBArray = new byte[3];
            // Traced: "#112233" gives the array {0x33, 0x11, 0x22}, with the low byte at index 0,
            // the top byte at index 1 and the middle byte at index 2.
            GRBArray[2] = (byte)(reversedcolor >> 8);           // в uint сначала идет G
            GRBArray[0] = (byte)reversedcolor;                  // затем B
            GRBArray[1] = (byte)(reversedcolor >> 16);          // и, наконец, R
            
            return GRBArray;
        }

        /// <summary>
        /// "Перелопачивает" исходную строку с GRB в строку с выражением RGB.
        /// </summary>
        internal static string GRBArrayToRGBColorString(byte[] GRBArray)
        {
            // Reverses RGBColorStringToGRBArray's byte placement. For example, {0x33, 0x11, 0x22}
            // gives back 0x112233.
            uint reversedcolor = (uint)(GRBArray[0] | (GRBArray[2] << 8) | (GRBArray[1] << 16));
            // Convert.ToString with base 16 writes lowercase digits without leading zeros. The
            // loop pads after '#' up to seven characters, so 0x0000FF becomes "#ff" and then
            // "#0000ff".
            string temp = "#" + Convert.ToString(reversedcolor, 16);
            while (temp.Length < ColorStringLength)
                temp = temp.Insert(1, "0");
            return temp;
        }
    }
}
