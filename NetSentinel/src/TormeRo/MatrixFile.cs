/*
 * Saves and reloads the matrix settings as a plain "Name = value" text file. Save writes a header,
 * six colour lines, four option lines, a second header, then one block per column. Open reads the
 * same layout back. It matches colour lines by name, takes the option lines by position, and sends
 * each column block to the column numbered in its header. Reading stops quietly where the file
 * ends. After a complete read, Open calls the matrix's Update so the loaded values take effect.
 */
using System;
using System.IO;
using System.Text;

namespace TormeRo
{
    /// <summary>
    /// The settings file (.txt) of the matrix: the colour profile and options, then for each
    /// column its band and multiplier.
    /// </summary>
    public static class MatrixFile
    {
        /// <summary>
        /// Open treats exactly this many lines after the first header as colour lines, so it must
        /// equal the length of ColorsFileStrings and the number of colour lines Save writes.
        /// </summary>
        private const byte MatrixColorsCount    = 6;

        private static readonly string MatrixSettingsFileString     = "Matrix Settings";
        private static readonly string LowZoneFileString            = "LowZoneColor";
        private static readonly string MiddleZoneFileString         = "MiddleZoneColor";
        private static readonly string HighZoneFileString           = "HighZoneColor";
        private static readonly string PeakFileString               = "Peak";
        private static readonly string BackgroundFileString         = "Background";
        private static readonly string FrameFileString              = "Frame";
        private static readonly string MiddleZoneStartFileString    = "MiddleZoneStart";
        private static readonly string MiddleZoneEndFileString      = "MiddleZoneEnd";
        private static readonly string IsBackgroundFileString        = "IsBackgroundEnabled";
        private static readonly string IsFrameFileString            = "IsFrameEnabled";
        
        private static readonly string ColumnsSettingsFileString       = "Columns Settings";
        private static readonly string ColumnsFreqStartFileString      = "FrequencyStart";
        private static readonly string ColumnsFreqEndFileString        = "FrequencyEnd";
        private static readonly string ColumnsMultiplierFileString     = "Multiplier";
        
        /// <summary>
        /// Array.IndexOf on this array gives the switch case in Open. Its order must therefore
        /// match the index constants below: LowZoneColor is 0 and Frame is 5.
        /// </summary>
        private static readonly string[] ColorsFileStrings = new string[] {LowZoneFileString, MiddleZoneFileString, HighZoneFileString, PeakFileString, BackgroundFileString, FrameFileString};

        /// <summary>
        /// These values are switch labels for the position of a colour name in ColorsFileStrings.
        /// Reordering either side breaks the mapping.
        /// </summary>
        internal const byte LOW_ZONE_COLOR_INDEX         = 0;
        internal const byte MIDDLE_ZONE_COLOR_INDEX      = 1;
        internal const byte HIGH_ZONE_COLOR_INDEX        = 2;
        internal const byte PEAK_COLOR_INDEX             = 3;
        internal const byte BACKGROUND_INDEX             = 4;
        internal const byte FRAME_COLOR_INDEX            = 5;

        /// <summary>
        /// Запись файла настроек матричного индикатора.
        /// </summary>
        /// <param name="FileName">Имя файла</param>
        public static void Save(string FileName, PixelMatrix Matrix_18x14)
        {
            // File.CreateText replaces any existing file with the same name.
            using (StreamWriter WriterStream = File.CreateText(FileName))
            {
                // запись цветового профиля
                WriterStream.WriteLine("--------- {0} ---------", MatrixSettingsFileString);
                // Each value is written with its default string form. Open later strips every
                // space from the line and keeps only the text after the first "=".
                WriterStream.WriteLine("{0} = {1}", LowZoneFileString, Matrix_18x14.ColorProfile.LowZone);
                WriterStream.WriteLine("{0} = {1}", MiddleZoneFileString, Matrix_18x14.ColorProfile.MiddleZone);
                WriterStream.WriteLine("{0} = {1}", HighZoneFileString, Matrix_18x14.ColorProfile.HighZone);
                WriterStream.WriteLine("{0} = {1}", PeakFileString, Matrix_18x14.ColorProfile.Peak);
                WriterStream.WriteLine("{0} = {1}", BackgroundFileString, Matrix_18x14.ColorProfile.Background);
                WriterStream.WriteLine("{0} = {1}", FrameFileString, Matrix_18x14.ColorProfile.Frame);
                // These four option lines are read back by position, not by name. They must stay
                // in this order, straight after the six colour lines.
                WriterStream.WriteLine("{0} = {1}", MiddleZoneStartFileString, Matrix_18x14.Options.MiddleZoneStart);
                WriterStream.WriteLine("{0} = {1}", MiddleZoneEndFileString, Matrix_18x14.Options.MiddleZoneEnd);
                // A bool is written as "True" or "False", which bool.Parse in Open accepts.
                WriterStream.WriteLine("{0} = {1}", IsBackgroundFileString, Matrix_18x14.Options.IsBackgroundEnabled);
                WriterStream.WriteLine("{0} = {1}", IsFrameFileString, Matrix_18x14.Options.IsFrameEnabled);
                
                // запись настроек матричных столбцов
                WriterStream.WriteLine("--------- {0} ---------", ColumnsSettingsFileString);
                // The loop counter is a byte, so the column list is expected to stay under 256
                // entries.
                for (byte i = 0; i < Matrix_18x14.Columns.Count; i++)
                {
                    // Column numbers are written 1-based. Open subtracts 1 when reading
                    // them back.
                    WriterStream.WriteLine("--------- Column[{0}] ---------", i + 1);
                    // Indices are saved exactly as the UI holds them, 0-based, so Open
                    // reads them back without any adjustment.
                    WriterStream.WriteLine("{0} = {1}", ColumnsFreqStartFileString, Matrix_18x14.Columns[i].FreqIndexStart);
                    WriterStream.WriteLine("{0} = {1}", ColumnsFreqEndFileString, Matrix_18x14.Columns[i].FreqIndexEnd);
                    WriterStream.WriteLine("{0} = {1}", ColumnsMultiplierFileString, Matrix_18x14.Columns[i].Multiplier);
                }
            }
        }

        /// <summary>
        /// Открытие файла настроек матричного индикатора.
        /// </summary>
        /// <param name="FileToOpen">Имя файла</param>
        /// <param name="LimitColor">Ограничение цвета в палитре окна, как при выборе фона и рамки</param>
        public static void Open(string FileToOpen, PixelMatrix Matrix_18x14, Action LimitColor)
        {
           // The stream is opened for reading only and is closed when the using block ends, before
           // Update runs.
           using (StreamReader ReaderStream = File.OpenText(FileToOpen))
            {
                // File format, as written by Save: a header line, then six "Name =
                // #RRGGBB" colour lines in any order. Four option lines follow in a fixed order,
                // then a header, then per column a "Column[n]" line and three value lines.
                if (!(ReaderStream.Peek() < 0))
                {
                    // The first line is discarded whatever it holds, on the assumption that it is
                    // the settings header.
                    ReaderStream.ReadLine();

                    // One builder variable is reused for every line. Each line gets a fresh
                    // StringBuilder, which then has its spaces removed.
                    StringBuilder TempString;
                                        
                    // читаем цвета
                    for (byte i = 0; i < MatrixColorsCount; i++)
                    {
                        // If the file ends inside the colour lines, the loop stops. The next
                        // option read then finds the end and returns.
                        if ( ReaderStream.Peek() < 0)
                        {
                            break;
                        }

                        TempString = new StringBuilder(ReaderStream.ReadLine());
                        // All spaces are removed, including any inside the value, before the line
                        // is split at the first "=".
                        TempString.Replace(" ", "");
                
                        // For "Peak = #00FF00", the stripped line "Peak=#00FF00" yields the name
                        // "Peak" here and the value "#00FF00" on the next line.
                        string tempname = TempString.ToString().Substring(0, TempString.ToString().IndexOf("="));
                        string tempcolor = TempString.ToString().Remove(0, TempString.ToString().IndexOf("=") + 1);

                        // A name not in ColorsFileStrings gives -1, which matches no case. That
                        // line is ignored but still uses up one of the six colour slots.
                        switch (Array.IndexOf(ColorsFileStrings, tempname))
                        {
                            case LOW_ZONE_COLOR_INDEX:
                                Matrix_18x14.ColorProfile.LowZone = tempcolor;
                                break;

                            case MIDDLE_ZONE_COLOR_INDEX:
                                Matrix_18x14.ColorProfile.MiddleZone = tempcolor;
                                break;
                            
                            case HIGH_ZONE_COLOR_INDEX:
                                Matrix_18x14.ColorProfile.HighZone = tempcolor;
                                break;
                            
                            case PEAK_COLOR_INDEX:
                                Matrix_18x14.ColorProfile.Peak = tempcolor;
                                break;
                            
                            case BACKGROUND_INDEX:
                                // LimitColor is called before the background or frame colour is
                                // assigned, and only for those two names.
                                LimitColor();
                                Matrix_18x14.ColorProfile.Background = tempcolor;
                                break;
                            
                            case FRAME_COLOR_INDEX:
                                LimitColor();
                                Matrix_18x14.ColorProfile.Frame = tempcolor;
                                break;
                        }
                    }
                    
                    // читаем положение средней зоны
                    if (ReaderStream.Peek() < 0)
                        return;
                    // Only the text after "=" is used, so the option name on the line is never
                    // checked against MiddleZoneStartFileString.
                    TempString = new StringBuilder(ReaderStream.ReadLine());
                    TempString.Replace(" ", "");
                    // byte.Parse throws if the value is not a whole number from 0 to 255. A return
                    // taken at any of these end-of-file checks leaves the method before the Update
                    // call at the end.
                    Matrix_18x14.Options.MiddleZoneStart = byte.Parse(TempString.ToString().Remove(0, TempString.ToString().IndexOf("=") + 1));

                    // читаем конец средней зоны
                    if (ReaderStream.Peek() < 0)
                        return;
                    TempString = new StringBuilder(ReaderStream.ReadLine());
                    TempString.Replace(" ", "");
                    Matrix_18x14.Options.MiddleZoneEnd = byte.Parse(TempString.ToString().Remove(0, TempString.ToString().IndexOf("=") + 1));

                    // читаем включение фоновой области
                    if (ReaderStream.Peek() < 0)
                        return;
                    TempString = new StringBuilder(ReaderStream.ReadLine());
                    TempString.Replace(" ", "");
                    // bool.Parse ignores case, so "true" and "True" both load.
                    Matrix_18x14.Options.IsBackgroundEnabled = bool.Parse(TempString.ToString().Remove(0, TempString.ToString().IndexOf("=") + 1));

                    // читаем включение рамки
                    if (ReaderStream.Peek() < 0)
                        return;
                    TempString = new StringBuilder(ReaderStream.ReadLine());
                    TempString.Replace(" ", "");
                    Matrix_18x14.Options.IsFrameEnabled = bool.Parse(TempString.ToString().Remove(0, TempString.ToString().IndexOf("=") + 1));

                    // пропускаем строку-заголовок
                    if (!(ReaderStream.Peek() < 0))
                        ReaderStream.ReadLine();

                    // читаем настройки для матричных столбцов
                    for (byte i = 0; i < Matrix_18x14.Columns.Count; i++)
                    {
                        // At most Columns.Count blocks are read. Extra blocks in the file are
                        // ignored, and columns with no block keep their current values.
                        if ( ReaderStream.Peek() < 0)
                        {
                            break;
                        }
                        
                        TempString = new StringBuilder(ReaderStream.ReadLine());
                        TempString.Replace(" ", "");
                
                        // After spaces are stripped, the header reads
                        // "---------Column[3]---------". The text between the first "[" and the
                        // first "]" is the column number.
                        int OpenBracket = TempString.ToString().IndexOf("[");
                        int CloseBracket = TempString.ToString().IndexOf("]");

                        int ColumnIndex = 0;
                        // If the bracketed text is not a number, no further columns are read.
                        if (!int.TryParse(TempString.ToString().Substring(OpenBracket + 1, CloseBracket - OpenBracket - 1), out ColumnIndex))
                        {
                            break;
                        }
                        // Continuing the example, "3" parses to 3 and becomes index 2 here.
                        ColumnIndex--;
                        
                        // A block cut off after its header, or after any of its value lines, ends
                        // the loop. Fields already read for that column stay set.
                        if ( ReaderStream.Peek() < 0)
                        {
                            break;
                        }
                
                        TempString = new StringBuilder(ReaderStream.ReadLine());
                        TempString.Replace(" ", "");
                        
                        // The target column comes from the header number, not from the loop
                        // counter i. A block lands on the column it names, whatever order the
                        // blocks appear in.
                        Matrix_18x14.Columns[ColumnIndex].FreqIndexStart = ushort.Parse(TempString.ToString().Remove(0, TempString.ToString().IndexOf("=") + 1));
                        
                        if ( ReaderStream.Peek() < 0)
                        {
                            break;
                        }

                        TempString = new StringBuilder(ReaderStream.ReadLine());
                        TempString.Replace(" ", "");
                        
                        Matrix_18x14.Columns[ColumnIndex].FreqIndexEnd = ushort.Parse(TempString.ToString().Remove(0, TempString.ToString().IndexOf("=") + 1));
                        
                        if ( ReaderStream.Peek() < 0)
                        {
                            break;
                        }

                        TempString = new StringBuilder(ReaderStream.ReadLine());
                        TempString.Replace(" ", "");
                        
                        // The multiplier is stored as the raw text after "=", with no parsing or
                        // range check.
                        Matrix_18x14.Columns[ColumnIndex].Multiplier = TempString.ToString().Remove(0, TempString.ToString().IndexOf("=") + 1);
                    }
                }
              
            }
            // Update runs after a complete read, or when the file is empty and nothing was read.
            // The early returns in the option section skip it.
            Matrix_18x14.Update();
        }
    }
}
