/*
 * Edits the settings of an 18×14 pixel-matrix display and moves them to and from a USB device. The
 * settings are the zone colors, the middle-zone bounds, the background and frame show options, and
 * a frequency range and multiplier for each column. The constructor builds the matrix model with
 * factory defaults, binds it to the window and reads the firmware version. If the device opened,
 * it then starts a DispatcherTimer that reads the stored settings one report per tick. One
 * ThreadOperation field drives that timer: Operation and Property choose what a tick does, and
 * StartColumn tracks how far the column transfer has got. Downloading sends the matrix-wide report
 * at once and then reuses the same timer in write mode, while color picks pass through ColorIndex
 * from the zone click handlers to SelectedColorChanged.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using Xceed.Wpf.Toolkit;
using Microsoft.Win32;
using static TormeRo.UsbReport;
using static TormeRo.MatrixFile;

namespace TormeRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The matrix model is built with these sizes, and the per-column default arrays below hold
        /// exactly MATRIX_COLUMNS (18) entries, one per column.
        /// </summary>
        private const byte MATRIX_COLUMNS = 18;
        private const byte MATRIX_ROWS = 14;
        /// <summary>
        /// Width of one step in the frequency lists: the entry at index k shows (k+1) × FREQ_STEP
        /// rounded to a whole number, so the 512 entries run from "39" up to "20000" (512 × 39.0625
        /// = 20000).
        /// </summary>
        public const float FREQ_STEP = 39.0625f;
        private const ushort FREQ_COUNT = 512;

/*************************************************************************************/        
        
        private static readonly string LowZoneColorDef  = "#00FF00";
        private static readonly string MiddleZoneColorDef  = "#FFFF00";
        private static readonly string HighZoneColorDef  = "#FF5D00";
        private static readonly string PeakColorDef         = "#FF0000";
        /// <summary>
        /// Background and frame defaults keep every component at or below
        /// COLOR_COMPONENT_MAX_VALUE, the same limit LimitColor enforces when those two colors are
        /// picked by hand.
        /// </summary>
        private static readonly string BackgroundDef        = "#010000";
        private static readonly string FrameColDef          = "#010101";
        /// <summary>
        /// Default middle-zone bounds written into Options by SetMatrixToDefault.
        /// </summary>
        private const byte MiddleZoneStartDefault           = 5;
        private const byte MiddleZoneEndDefault             = 8;

        private const byte MatrixOptionsCount   = 4;
        private const int SelectThickness       = 3;
        private const int DeSelectThickness     = 1;

        /// <summary>
        /// Default band edges as one-based step numbers, one per column; SetMatrixToDefault
        /// subtracts 1 to get an index into Frequencies, so the last column's 410 becomes index
        /// 409, shown as "16016" (410 × 39.0625 = 16015.625).
        /// </summary>
        private static readonly ushort[] DefaultBandsStart  = new ushort[] {1, 3, 6, 10, 20, 26, 32, 51, 64, 80, 102, 128, 154, 205, 256, 307, 358, 410};
        private static readonly ushort[] DefaultBandsEnd    = new ushort[] {1, 3, 6, 10, 20, 26, 32, 51, 64, 80, 102, 128, 154, 205, 256, 307, 358, 410};
        /// <summary>
        /// Default multiplier per column, stored on each column as the text float.ToString
        /// produces.
        /// </summary>
        private static readonly float[] DefaultMultipliers  = new float[]{0.0005F, 0.001F, 0.001F, 0.003F, 0.003F, 0.003F, 0.01F, 0.05F, 0.03F, 0.03F, 0.03F, 0.05F, 0.05F, 0.01F, 0.01F, 0.05F, 0.02F, 0.2F};
        
        private static readonly string DeviceConnectedString     = "Анализатор спектра подключен.";
        private static readonly string DeviceNotConnectedString  = "Анализатор спектра не подключен. Подключите устройство и перезапустите программу.";
        private static readonly string FirmwareVersionPhrase     = "Версия ПО устройства ";
        private static readonly string UserInputErrorHeader      = "Ошибка ввода данных";
        private static readonly string UserInputErrorColor       = "Компоненты цвета R, G, B не должны превышать значения " + COLOR_COMPONENT_MAX_VALUE;

        /// <summary>
        /// Upper bound for each of R, G and B of the background and frame colors; the warning text
        /// UserInputErrorColor is built from it.
        /// </summary>
        private const byte COLOR_COMPONENT_MAX_VALUE    = 5;
        /// <summary>
        /// Shared item list for both frequency combo boxes, filled once in the constructor; a
        /// column's FreqIndexStart and FreqIndexEnd are indices into it.
        /// </summary>
        public List<string> Frequencies;


/*************************************************************************************/

        public PixelMatrix Matrix_18x14{get; set;}              // Модель пиксельной матрицы
        /// <summary>
        /// Which zone the color picker currently edits, set by the zone click handlers; -1 means
        /// none, so SelectedColorChanged changes no color until a zone is clicked.
        /// </summary>
        private int ColorIndex = -1;                            // Выбранный цвет

        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so each tick may touch controls and the matrix
        /// model directly; every tick performs one USB exchange.
        /// </summary>
        private DispatcherTimer ThreadTimer = new DispatcherTimer();
        /// <summary>
        /// A single progress window reused for every transfer: it is shown and hidden as transfers
        /// start and end, and closed only when the main window closes.
        /// </summary>
        private ProgressWindow ProgressBar = new ProgressWindow();

        /// <summary>
        /// Transfer state read by ThreadTimer_Tick: Operation picks read or write, Property picks
        /// matrix-wide settings or columns, and StartColumn is the first column of the next packet.
        /// </summary>
        private struct ThreadOperation
        {
            public byte Operation;
            public byte Property;
            public byte StartColumn;
            public ThreadOperation(byte operation, byte property, byte startcol)
            {
                this.Operation = operation;
                this.Property = property;
                this.StartColumn = startcol;
            }
        }

        /// <summary>
        /// This is a field, not a property, so assignments such as DeviceReadWrite.StartColumn = 0
        /// change the stored struct in place; turning it into a property would make those member
        /// assignments fail to compile.
        /// </summary>
        private ThreadOperation DeviceReadWrite = new ThreadOperation();
        

        /// <summary>
        /// Конструктор класса. Подготовка окна.
        /// </summary>
        public MainWindow()
        {
            // Must run first so the named controls used below exist.
            InitializeComponent();

            // создаем модель пиксельной матрицы
            Matrix_18x14 = new PixelMatrix(MATRIX_COLUMNS, MATRIX_ROWS);

            // Bindings in the XAML resolve against this window, which is why Matrix_18x14 is a
            // public property. It raises no change, so it is set before the bindings read it.
            DataContext = this;
            // задаем настройки по умолчанию
            SetMatrixToDefault();
            // привязываем модель к ViewModel
            ColumnList.ItemsSource = Matrix_18x14.Columns;

            // Built after DataContext is set, so nothing in the XAML can bind to it through a
            // change notice; only the ItemsSource assignments below use it.
            Frequencies = new List<string>();

            // заполним выпадающие списоки с выбором частоты
            for (ushort i = 1; i <= FREQ_COUNT; i++)
            {
                // Step i gives i × 39.0625 formatted with no decimals, e.g. i = 2 gives 78.125,
                // shown as "78".
                Frequencies.Add((i * FREQ_STEP).ToString("f0"));
            }

            StartFreq.ItemsSource = Frequencies;
            EndFreq.ItemsSource = Frequencies;

            // попытаемся подключить USB-устройство и обновить данные
            bool DeviceState = USB_device.Open();
            // ShowConnectionState runs after each USB call, so the icon and text always show the
            // result of the most recent exchange.
            ShowConnectionState(DeviceState);

            if (DeviceState)
            {
                // One request report asks for the firmware byte; the reply is read back into the
                // same buffer, so the request fields are overwritten by the answer.
                byte[] ByteArray = new byte[USB_PACKET_SIZE];
                ByteArray[0] = USB_REPORT_ID;
                ByteArray[USB_CMD_POS] = USB_CMD_READ;
                ByteArray[USB_SUBCMD_POS] = USB_SUBCMD_FIRMWARE;

                bool USB_ok = USB_device.Write(ByteArray);
                USB_ok = USB_device.Read(ByteArray);
                ShowConnectionState(USB_ok);

                // The byte holds two version digits in its nibbles: 0x12 is shown as "1.2".
                byte Firmware = ByteArray[USB_DATA_POS];
                FirmwareTextBlock.Text = FirmwareVersionPhrase + (Firmware >> 4).ToString() + "." + (Firmware & 0x0F).ToString();
                
                // начиная процесс чтения данных, стартуем с заполнения данных в матрице
                DeviceReadWrite.Operation = USB_CMD_READ;
                // Reading starts with the matrix-wide settings; the tick handler moves itself on
                // to the columns once those settings pass its check.
                DeviceReadWrite.Property = USB_SUBCMD_MATRIX_SET;
                DeviceReadWrite.StartColumn = 0;
                // Each tick carries one report, so with 30 ms per tick a full read of the matrix
                // settings and every column page takes a few ticks.
                ThreadTimer.Interval = TimeSpan.FromMilliseconds(30); // 30 миллисекунд
                ThreadTimer.Tick += ThreadTimer_Tick;
                ThreadTimer.Start();
            }
        }

        /// <summary>
        /// Обработчик события выбора вершины диаграммы состояния матричного столбца.
        /// </summary>
        private void Peak_MouseLeftButtonClick(object sender, MouseButtonEventArgs e)
        {
            // Every zone handler follows the same three steps: mark its border, set ColorIndex,
            // then load that border's current color into the picker.
            HighlightBorder(PeakBorder);
            ColorIndex = PEAK_COLOR_INDEX;
            // ColorIndex is set before the picker's color is replaced, so a change event that
            // follows writes to the newly chosen zone and not the previous one.
            ColorSelect.HexadecimalString = PeakBorder.Background.ToString();
        }

        /// <summary>
        /// Обработчик события выбора высокой зоны диаграммы состояния матричного столбца.
        /// </summary>
        private void HighZone_MouseLeftButtonClick(object sender, MouseButtonEventArgs e)
        {
            HighlightBorder(HighZoneBorder);
            ColorIndex = HIGH_ZONE_COLOR_INDEX;
            ColorSelect.HexadecimalString = HighZoneBorder.Background.ToString();
        }
        /// <summary>
        /// Обработчик события выбора средней зоны диаграммы состояния матричного столбца.
        /// </summary>
        private void MiddleZone_MouseLeftButtonClick(object sender, MouseButtonEventArgs e)
        {
            HighlightBorder(MiddleZoneBorder);
            ColorIndex = MIDDLE_ZONE_COLOR_INDEX;
            ColorSelect.HexadecimalString = MiddleZoneBorder.Background.ToString();
        }
        
        /// <summary>
        /// Обработчик события выбора низкой зоны диаграммы состояния матричного столбца.
        /// </summary>
        private void LowZone_MouseLeftButtonClick(object sender, MouseButtonEventArgs e)
        {
            HighlightBorder(LowZoneBorder);
            ColorIndex = LOW_ZONE_COLOR_INDEX;
            ColorSelect.HexadecimalString = LowZoneBorder.Background.ToString();
        }

        /// <summary>
        /// Обработчик события выбора фоновой зоны диаграммы матрицы.
        /// </summary>
        private void Background_MouseLeftButtonClick(object sender, MouseButtonEventArgs e)
        {
            HighlightBorder(BackgroundBorder);
            ColorIndex = BACKGROUND_INDEX;
            ColorSelect.HexadecimalString = BackgroundBorder.Background.ToString();
        }
        

        /// <summary>
        /// Обработчик события выбора зоны рамки диаграммы матрицы.
        /// </summary>
        private void Frame_MouseLeftButtonClick(object sender, MouseButtonEventArgs e)
        {
            HighlightBorder(FrameBorder);
            ColorIndex = FRAME_COLOR_INDEX;
            ColorSelect.HexadecimalString = FrameBorder.Background.ToString();
        }

        /// <summary>
        /// Обработчик события смены цвета в ColorCanvas.
        /// </summary>
        private void SelectedColorChanged(object sender, RoutedPropertyChangedEventArgs<Color?> e)
        {
            // The picker's hex string is copied into the profile field that matches the zone
            // chosen last; with ColorIndex still -1 no case matches.
            switch (ColorIndex)
            {
                case LOW_ZONE_COLOR_INDEX:
                    Matrix_18x14.ColorProfile.LowZone = ColorSelect.HexadecimalString;
                    break;
                    
                case MIDDLE_ZONE_COLOR_INDEX:
                    Matrix_18x14.ColorProfile.MiddleZone = ColorSelect.HexadecimalString;
                    break;

                case HIGH_ZONE_COLOR_INDEX:
                    Matrix_18x14.ColorProfile.HighZone = ColorSelect.HexadecimalString;
                    break;
                    
                case PEAK_COLOR_INDEX:
                    Matrix_18x14.ColorProfile.Peak = ColorSelect.HexadecimalString;
                    break;
                    
                case BACKGROUND_INDEX:
                    // Clamped before the hex string is read, so the profile receives the limited
                    // color, e.g. an R of 200 is stored as 5.
                    this.LimitColor();
                    Matrix_18x14.ColorProfile.Background = ColorSelect.HexadecimalString;
                    break;
                
                case FRAME_COLOR_INDEX:
                    this.LimitColor();
                    Matrix_18x14.ColorProfile.Frame = ColorSelect.HexadecimalString;
                    break;
            }
            // Runs even when no zone case matched, so every picker change refreshes the matrix
            // view.
            Matrix_18x14.Update();
        }

        /// <summary>
        /// Rebinds the multiplier box and both frequency lists to the chosen column; SelectedIndex
        /// maps straight onto Columns because ColumnList.ItemsSource is that collection.
        /// </summary>
        private void ColumnList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 while nothing is selected, which would index outside Columns.
            if (ColumnList.SelectedIndex < 0)
                return;

            MultiplierBox.DataContext = Matrix_18x14.Columns[ColumnList.SelectedIndex];
            StartFreq.DataContext = Matrix_18x14.Columns[ColumnList.SelectedIndex];
            EndFreq.DataContext = Matrix_18x14.Columns[ColumnList.SelectedIndex];
        }
        
        /// <summary>
        /// The four middle-zone buttons step a bound by one; no range check is made here.
        /// </summary>
        private void PlusStartMiddleZoneButton_Click(object sender, RoutedEventArgs e)
        {
            Matrix_18x14.Options.MiddleZoneStart++;
        }

        private void MinusStartMiddleZoneButton_Click(object sender, RoutedEventArgs e)
        {
            Matrix_18x14.Options.MiddleZoneStart--;
        }

        private void PlusEndMiddleZoneButton_Click(object sender, RoutedEventArgs e)
        {
            Matrix_18x14.Options.MiddleZoneEnd++;
        }

        private void MinusEndMiddleZoneButton_Click(object sender, RoutedEventArgs e)
        {
            Matrix_18x14.Options.MiddleZoneEnd--;
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            // The matrix-wide settings go out synchronously in one report before any column
            // packet.
            byte[] ByteArray = UsbReport.MatrixSet(Matrix_18x14);

            bool USB_ok = USB_device.Write(ByteArray);
            ShowConnectionState(USB_ok);

            // Columns follow through the timer, one page of COLUMNS_PER_EEPROM_PAGE columns per
            // tick, starting from column 0.
            DeviceReadWrite.Operation = USB_CMD_WRITE;
            DeviceReadWrite.Property = USB_SUBCMD_COLUMN_SET;
            DeviceReadWrite.StartColumn = 0;
            
            // Owner is set before Show so the progress window belongs to this window.
            ProgressBar.Owner = this;
            ProgressBar.Show();
            ThreadTimer.Start();
        }

        /// <summary>
        /// Таймер, пересылающий данные по USB порциями, по одной посылке за срабатывание.
        /// </summary>
        private void ThreadTimer_Tick(object sender, EventArgs e)
        {
            // запись в устройство
            if (DeviceReadWrite.Operation == USB_CMD_WRITE)
            {
                // запись столбцов
                if (DeviceReadWrite.Property == USB_SUBCMD_COLUMN_SET)
                {
                    // шлем по 4 столбца в посылке
                    byte[] ByteArray = UsbReport.ColumnSet(Matrix_18x14, DeviceReadWrite.StartColumn);

                    // если записали 18 столбец, останавливаем таймер
                    if (DeviceReadWrite.StartColumn + COLUMNS_PER_EEPROM_PAGE >= Matrix_18x14.Columns.Count)
                    {
                        // With four columns per page, as the comment above states, packets start
                        // at 0, 4, 8, 12 and 16; at 16, 16 + 4 ≥ 18, so the timer stops on the
                        // last page.
                        ThreadTimer.Stop();
                        ProgressBar.Hide();
                    }
                    // The increment happens after the packet is built, so it still carries the
                    // StartColumn it was filled from.
                    DeviceReadWrite.StartColumn += COLUMNS_PER_EEPROM_PAGE;
                    
                    // The last packet is still sent after the timer stops, because stopping only
                    // prevents further ticks.
                    bool USB_ok = USB_device.Write(ByteArray);
                    ShowConnectionState(USB_ok);
                }
            }
            // чтение устройства
            else if (DeviceReadWrite.Operation == USB_CMD_READ)
            {
                // чтение настроек матрицы. читаем данные, и, уже прочитав их, переключаемся на чтение данных столбцов
                if (DeviceReadWrite.Property == USB_SUBCMD_MATRIX_SET)
                {
                    // This state lasts one tick, so the progress window is shown once per read.
                    ProgressBar.Owner = this;
                    ProgressBar.Show();
                    byte[] ByteArray = new byte[USB_PACKET_SIZE];
                    ByteArray[0] = USB_REPORT_ID;
                    ByteArray[USB_CMD_POS] = USB_CMD_READ;
                    ByteArray[USB_SUBCMD_POS] = USB_SUBCMD_MATRIX_SET;
                    bool USB_ok = USB_device.Write(ByteArray);
                    // The reply replaces the request in the same buffer.
                    USB_ok = USB_device.Read(ByteArray);                 // читаем ответ устройства с данными
                    ShowConnectionState(USB_ok);
                    
                    // если устройство вернуло адекватные значения, значит, все ок
                    if (ByteArray[USB_DATA_POS + MATRIX_SHOW_OPTIONS_OFFSET] <= OPTIONS_MASK)
                    {
                        // A show-options byte above OPTIONS_MASK marks the stored settings as
                        // unusable; otherwise each color is copied from its offset in the reply
                        // into this reused three-byte buffer and turned into a string by
                        // GRBArrayToRGBColorString.
                        byte[] GRBArray = new byte[3];

                        for (byte i = 0; i < MATRIX_LOW_COLOR_SIZE; i++) 
                            GRBArray[i] = ByteArray[USB_DATA_POS + MATRIX_LOW_COLOR_OFFSET + i];
                        Matrix_18x14.ColorProfile.LowZone = GRBArrayToRGBColorString(GRBArray);

                        for (byte i = 0; i < MATRIX_MIDDLE_COLOR_SIZE; i++) 
                            GRBArray[i] = ByteArray[USB_DATA_POS + MATRIX_MIDDLE_COLOR_OFFSET + i];
                        Matrix_18x14.ColorProfile.MiddleZone = GRBArrayToRGBColorString(GRBArray);

                        for (byte i = 0; i < MATRIX_HIGH_COLOR_SIZE; i++) 
                            GRBArray[i] = ByteArray[USB_DATA_POS + MATRIX_HIGH_COLOR_OFFSET + i];
                        Matrix_18x14.ColorProfile.HighZone = GRBArrayToRGBColorString(GRBArray);

                        for (byte i = 0; i < MATRIX_PEAK_COLOR_SIZE; i++) 
                            GRBArray[i] = ByteArray[USB_DATA_POS + MATRIX_PEAK_COLOR_OFFSET + i];
                        Matrix_18x14.ColorProfile.Peak = GRBArrayToRGBColorString(GRBArray);

                        for (byte i = 0; i < MATRIX_BACKGROUND_SIZE; i++) 
                            GRBArray[i] = ByteArray[USB_DATA_POS + MATRIX_BACKGROUND_OFFSET + i];
                        Matrix_18x14.ColorProfile.Background = GRBArrayToRGBColorString(GRBArray);

                        for (byte i = 0; i < MATRIX_FRAME_COLOR_SIZE; i++) 
                            GRBArray[i] = ByteArray[USB_DATA_POS + MATRIX_FRAME_COLOR_OFFSET + i];
                        Matrix_18x14.ColorProfile.Frame = GRBArrayToRGBColorString(GRBArray);

                        // The middle-zone bounds are taken as raw bytes with no conversion.
                        Matrix_18x14.Options.MiddleZoneStart = ByteArray[USB_DATA_POS + MATRIX_MIDDLE_ZONE_START_OFFSET];
                        Matrix_18x14.Options.MiddleZoneEnd = ByteArray[USB_DATA_POS + MATRIX_MIDDLE_ZONE_END_OFFSET];

                        // Background and frame visibility are separate bit flags in the one
                        // show-options byte.
                        if ((ByteArray[USB_DATA_POS + MATRIX_SHOW_OPTIONS_OFFSET] & BACKGROUND_OPTION) == BACKGROUND_OPTION)
                            Matrix_18x14.Options.IsBackgroundEnabled = true;
                        else
                            Matrix_18x14.Options.IsBackgroundEnabled = false;

                        if ((ByteArray[USB_DATA_POS + MATRIX_SHOW_OPTIONS_OFFSET] & FRAME_OPTION) == FRAME_OPTION)
                            Matrix_18x14.Options.IsFrameEnabled = true;
                        else
                            Matrix_18x14.Options.IsFrameEnabled = false;

                        // Switching Property makes the next tick start reading columns at column
                        // 0.
                        DeviceReadWrite.Property = USB_SUBCMD_COLUMN_SET;
                        DeviceReadWrite.StartColumn = 0;
                    }
                    else // иначе заполняем это дело заводскими настройками
                    {
                        // On unusable settings no column is read: the defaults replace every
                        // setting, and the editors are rebound to column 0 as after a full read.
                        ThreadTimer.Stop();
                        this.SetMatrixToDefault();

                        MultiplierBox.DataContext = Matrix_18x14.Columns[0];
                        StartFreq.DataContext = Matrix_18x14.Columns[0];
                        EndFreq.DataContext = Matrix_18x14.Columns[0];
                        ProgressBar.Hide();
                    }
                }
                // читаем данные о столбцах 4 в какждой посылке. после каждой посылки загружаем следующую
                else if (DeviceReadWrite.Property == USB_SUBCMD_COLUMN_SET)
                {
                    // Each column request names its first column, and the device answers with that
                    // page of column settings.
                    byte[] ByteArray = new byte[USB_PACKET_SIZE];
                    ByteArray[0] = USB_REPORT_ID;
                    ByteArray[USB_CMD_POS] = USB_CMD_READ;
                    ByteArray[USB_SUBCMD_POS] = USB_SUBCMD_COLUMN_SET;
                    ByteArray[USB_COLUMN_POS] = DeviceReadWrite.StartColumn;

                    bool USB_ok = USB_device.Write(ByteArray);
                    USB_ok = USB_device.Read(ByteArray);
                    ShowConnectionState(USB_ok);

                    // Each column takes COLUMN_SETTINGS_SIZE bytes: a little-endian 16-bit start
                    // at offset 0, a 16-bit end whose low byte is at COLUMN_FREQ_END_OFFSET, and
                    // then the multiplier. The low byte is ORed with the high byte shifted left by
                    // 8 (<< binds tighter than |), and 1 is subtracted, so bytes 0x0A, 0x00 give
                    // 10 and list index 9.
                    for (byte i = 0; i < COLUMNS_PER_EEPROM_PAGE; i++)
                    {
                        // читаем индекс начала
                        Matrix_18x14.Columns[DeviceReadWrite.StartColumn + i].FreqIndexStart = (ushort)((ByteArray[USB_DATA_POS + i * COLUMN_SETTINGS_SIZE] 
                                                                                                        | ByteArray[USB_DATA_POS + 1 + i * COLUMN_SETTINGS_SIZE] << 8) - 1);
                        // читаем индекс конца
                        Matrix_18x14.Columns[DeviceReadWrite.StartColumn + i].FreqIndexEnd = (ushort)((ByteArray[USB_DATA_POS + COLUMN_FREQ_END_OFFSET + i * COLUMN_SETTINGS_SIZE] 
                                                                                                        | ByteArray[USB_DATA_POS + 3 + i * COLUMN_SETTINGS_SIZE] << 8) - 1);
                        // наконец, читаем множитель
                        uint Mul = 0;
                        // The multiplier is an unsigned little-endian integer of
                        // COLUMN_MULTIPLIER_SIZE bytes; it is divided by UINT_FLOAT_MULTIPLIER and
                        // stored as text.
                        for (byte j = 0; j < COLUMN_MULTIPLIER_SIZE; j++)
                            Mul |= (uint)ByteArray[USB_DATA_POS + COLUMN_MULTIPLIER_OFFSET + j + i * COLUMN_SETTINGS_SIZE] << (8 * j);
                        Matrix_18x14.Columns[DeviceReadWrite.StartColumn + i].Multiplier = ((float)Mul / UINT_FLOAT_MULTIPLIER).ToString();

                        // если прочитали 18 столбец, активируем состояние "чтения закончено"
                        if (DeviceReadWrite.StartColumn + i == Matrix_18x14.Columns.Count - 1)
                        {
                            // The last column ends the read even in mid-page, so the loop never
                            // indexes past Columns; with 18 columns, the page at 16 fills 16 and
                            // 17 and stops.
                            ThreadTimer.Stop();
                            ProgressBar.Hide();

                            // Rebinding after the read ends shows column 0's freshly loaded values
                            // in the editors.
                            MultiplierBox.DataContext = Matrix_18x14.Columns[0];
                            StartFreq.DataContext = Matrix_18x14.Columns[0];
                            EndFreq.DataContext = Matrix_18x14.Columns[0];
                            break;
                        }
                    }
                    // StartColumn moves on after the final page too, but the timer is already
                    // stopped and each new transfer resets it to 0.
                    DeviceReadWrite.StartColumn += COLUMNS_PER_EEPROM_PAGE;
                }
            }
        }

        /// <summary>
        /// Ограничиваем возможный вариант цвета.
        /// </summary>
        private void LimitColor()
        {
            // Each of R, G and B above COLOR_COMPONENT_MAX_VALUE is cut down to it on the picker
            // itself, and a warning appears once if any of them was cut.
            bool ErrorFlag = false;
            if (ColorSelect.R > COLOR_COMPONENT_MAX_VALUE)
            {
                ColorSelect.R = COLOR_COMPONENT_MAX_VALUE;
                ErrorFlag = true;
            }

            if (ColorSelect.G > COLOR_COMPONENT_MAX_VALUE)
            {
                ColorSelect.G = COLOR_COMPONENT_MAX_VALUE;
                ErrorFlag = true;
            }
            
            if (ColorSelect.B > COLOR_COMPONENT_MAX_VALUE)
            {
                ColorSelect.B = COLOR_COMPONENT_MAX_VALUE;
                ErrorFlag = true;
            }

            if (ErrorFlag)
            {
                // One message box for all components, shown only when at least one was clamped.
                System.Windows.MessageBox.Show(UserInputErrorColor, UserInputErrorHeader, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Задача начальных настроек матричного индикатора.
        /// </summary>
        private void SetMatrixToDefault()
        {
            // The colors are set as a whole profile through SetColorProfile, not one field at a
            // time.
            MatrixColors DefColors = new MatrixColors();
            DefColors.LowZone = LowZoneColorDef;
            DefColors.MiddleZone = MiddleZoneColorDef;
            DefColors.HighZone = HighZoneColorDef;
            DefColors.Peak = PeakColorDef;
            DefColors.Background = BackgroundDef;
            DefColors.Frame = FrameColDef;
            Matrix_18x14.SetColorProfile(DefColors);

            // The middle-zone bounds are reset and both show options are turned off.
            Matrix_18x14.Options.MiddleZoneStart = MiddleZoneStartDefault;
            Matrix_18x14.Options.MiddleZoneEnd = MiddleZoneEndDefault;
            Matrix_18x14.Options.IsBackgroundEnabled = false;
            Matrix_18x14.Options.IsFrameEnabled = false;

            // Column i takes entry i of each default array, so this relies on Columns.Count not
            // exceeding the 18 entries they hold.
            for (byte i = 0; i < Matrix_18x14.Columns.Count; i++)
            {
                Matrix_18x14.Columns[i].FreqIndexStart = (ushort)(DefaultBandsStart[i] - 1);
                Matrix_18x14.Columns[i].FreqIndexEnd = (ushort)(DefaultBandsEnd[i] - 1);
                Matrix_18x14.Columns[i].Multiplier = DefaultMultipliers[i].ToString();
            }
        }

        /// <summary>
        /// Обработчик события закрытия программы.
        /// </summary>
        private void WindowIsClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The progress window is only hidden between transfers, so it is closed here with the
            // main window, and the USB device is released.
            ProgressBar.Close();
            USB_device.Close();
        }
        
        /// <summary>
        /// Изменяет картинку и текст, свидетельствующие о состоянии подключениия.
        /// </summary>
        /// <param name="State">Состояние подключения</param>
        private void ShowConnectionState(bool State)
        {
            // The images are loaded from relative URIs resolved against the application's
            // resources.
            if (State)
            {
                StateImage.Source = new BitmapImage(new Uri("images/apply_32x32.png", UriKind.Relative));
                StateTextBlock.Text = DeviceConnectedString;
            }
            else
            {
                StateImage.Source = new BitmapImage(new Uri("images/warning_32x32.png", UriKind.Relative));
                StateTextBlock.Text = DeviceNotConnectedString;
                // A failed or absent device also clears the firmware text, since the version shown
                // may no longer be current.
                FirmwareTextBlock.Text = " ";
            }
        }

        /// <summary>
        /// Обработчик события открытия файла.
        /// </summary>
        private void OpenFileButton_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns bool?, so comparing with true treats both cancel and null as no
            // file chosen.
            OpenFileDialog dlg = new OpenFileDialog();
            
            dlg.Filter = "Text files (*.txt)|*.txt";
            if (dlg.ShowDialog() == true)
            {
                // LimitColor is handed to MatrixFile.Open for that method to call; the loaded
                // settings go straight into the shared matrix model.
                MatrixFile.Open(dlg.FileName, Matrix_18x14, this.LimitColor);
            }
        }

        /// <summary>
        /// Обработчик события сохранения файла.
        /// </summary>
        private void SaveFileButton_Click(object sender, RoutedEventArgs e)
        {
            // Saving writes the current model, including any settings read from the device, to the
            // chosen text file.
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "Text files (*.txt)|*.txt";

            if (dlg.ShowDialog() == true)
            {
                // The file name comes from the dialog; nothing is written when the dialog is
                // cancelled.
                MatrixFile.Save(dlg.FileName, Matrix_18x14);
            }
        }

        /// <summary>
        /// Выделяет периметр границей активной дочерней зоны диаграммы матрицы.
        /// </summary>
        /// <param name="SelectedObject">Выбранный элемент</param>
        private void HighlightBorder(Object SelectedObject)
        {
            // All six zone borders are reset to the thin width, then only the passed one is
            // thickened, so exactly one zone appears selected; callers pass one of these six
            // Border objects.
            PeakBorder.BorderThickness          = new Thickness(DeSelectThickness);
            HighZoneBorder.BorderThickness      = new Thickness(DeSelectThickness);
            MiddleZoneBorder.BorderThickness    = new Thickness(DeSelectThickness);
            LowZoneBorder.BorderThickness       = new Thickness(DeSelectThickness);
            BackgroundBorder.BorderThickness    = new Thickness(DeSelectThickness);
            FrameBorder.BorderThickness         = new Thickness(DeSelectThickness);
            (SelectedObject as Border).BorderThickness = new Thickness(SelectThickness);
        }

    }
}
