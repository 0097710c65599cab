/*
 * Edits a sequence of 8x8 LED images and a moving text in a WPF window, saves them as XML, and
 * drives a device on a serial port. The window owns an MMM8x8Configuration. Setting
 * CurrentLedMatrixData picks one of its images, and the property callback rebuilds
 * CurrentLedMatrix, the grid the user edits. Each edit writes the grid back with SetLeds and sets
 * configchanged, which New, Open and Exit check through UnsavedConfiguration. Connecting opens a
 * SerialPort wrapped in a ComPortDevice. Handlers send single-byte commands over it, a
 * BackgroundWorker sends all images, and a DispatcherTimer streams the current image while the
 * preview runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace MMM8x8
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the port names found by UpdateComports. The collection is replaced as a whole on
        /// each refresh rather than cleared.
        /// </summary>
        public static readonly DependencyProperty ComportsProperty = DependencyProperty.Register(
                        "Comports", typeof(System.Collections.ObjectModel.ObservableCollection<String>), typeof(MainWindow),
                        new UIPropertyMetadata(null));
        public System.Collections.ObjectModel.ObservableCollection<String> Comports
        {
            get { return (System.Collections.ObjectModel.ObservableCollection<String>)GetValue(ComportsProperty); }
            set { SetValue(ComportsProperty, value); }
        }

        /// <summary>
        /// An empty string means no port is chosen. ButtonConnect_Click and
        /// MenuItemStartFirmwareUpdate_Click test for it before they use the name.
        /// </summary>
        public static readonly DependencyProperty SelectedComportProperty = DependencyProperty.Register(
                        "SelectedComport", typeof(string), typeof(MainWindow),
                        new UIPropertyMetadata(string.Empty));
        public string SelectedComport
        {
            get { return (string)GetValue(SelectedComportProperty); }
            set { SetValue(SelectedComportProperty, value); }
        }

        /// <summary>
        /// Label of the connect button. ButtonConnect_Click and Disconnect switch it between a
        /// connect text and a disconnect text that names the port.
        /// </summary>
        public static readonly DependencyProperty ConnectStringProperty = DependencyProperty.Register(
                        "ConnectString", typeof(string), typeof(MainWindow),
                        new UIPropertyMetadata("Verbindung mit ComPort aufbauen"));
        public string ConnectString
        {
            get { return (string)GetValue(ConnectStringProperty); }
            set { SetValue(ConnectStringProperty, value); }
        }

        /// <summary>
        /// Connected and NotConnected are always written together in ButtonConnect_Click and
        /// Disconnect, so they hold opposite values. Handlers test Connected before they talk to
        /// the device.
        /// </summary>
        public static readonly DependencyProperty ConnectedProperty = DependencyProperty.Register(
                        "Connected", typeof(bool), typeof(MainWindow),
                        new UIPropertyMetadata(false));
        public bool Connected
        {
            get { return (bool)GetValue(ConnectedProperty); }
            set { SetValue(ConnectedProperty, value); }
        }

        public static readonly DependencyProperty NotConnectedProperty = DependencyProperty.Register(
                        "NotConnected", typeof(bool), typeof(MainWindow),
                        new UIPropertyMetadata(true));
        public bool NotConnected
        {
            get { return (bool)GetValue(NotConnectedProperty); }
            set { SetValue(NotConnectedProperty, value); }
        }

        /// <summary>
        /// The editable grid of SingleLed objects shown in the window. Changes to it reach the
        /// stored image only when CurrentLedMatrixData.SetLeds is called with it, which each edit
        /// handler does right after changing it.
        /// </summary>
        public static readonly DependencyProperty CurrentLedMatrixProperty = DependencyProperty.Register(
                        "CurrentLedMatrix", typeof(LedMatrix), typeof(MainWindow),
                        new UIPropertyMetadata(null));
        public LedMatrix CurrentLedMatrix
        {
            get { return (LedMatrix)GetValue(CurrentLedMatrixProperty); }
            set { SetValue(CurrentLedMatrixProperty, value); }
        }

        /// <summary>
        /// The callback OnLedMatrixDataChanged rebuilds CurrentLedMatrix from the new value.
        /// Assigning an image here is therefore enough to show it in the grid.
        /// </summary>
        public static readonly DependencyProperty CurrentLedMatrixDataProperty = DependencyProperty.Register(
                        "CurrentLedMatrixData", typeof(LedMatrixData), typeof(MainWindow),
                        new UIPropertyMetadata(null, OnLedMatrixDataChanged));
        public LedMatrixData CurrentLedMatrixData
        {
            get { return (LedMatrixData)GetValue(CurrentLedMatrixDataProperty); }
            set { SetValue(CurrentLedMatrixDataProperty, value); }
        }

        /// <summary>
        /// The whole document: the image list MatrixData plus the moving text and its speed.
        /// XmlSerializer reads and writes it as a unit.
        /// </summary>
        public static readonly DependencyProperty CurrentConfigurationProperty = DependencyProperty.Register(
                        "CurrentConfiguration", typeof(MMM8x8Configuration), typeof(MainWindow),
                        new UIPropertyMetadata(null));
        public MMM8x8Configuration CurrentConfiguration
        {
            get { return (MMM8x8Configuration)GetValue(CurrentConfigurationProperty); }
            set { SetValue(CurrentConfigurationProperty, value); }
        }

        /// <summary>
        /// A clipboard for one image, kept inside the window and separate from the system
        /// clipboard. The constructor gives it an empty image, so pasting before any copy pastes
        /// that.
        /// </summary>
        public static readonly DependencyProperty CopyLedMatrixDataProperty = DependencyProperty.Register(
                        "CopyLedMatrixData", typeof(LedMatrixData), typeof(MainWindow),
                        new UIPropertyMetadata(null));
        public LedMatrixData CopyLedMatrixData
        {
            get { return (LedMatrixData)GetValue(CopyLedMatrixDataProperty); }
            set { SetValue(CopyLedMatrixDataProperty, value); }
        }

        /// <summary>
        /// Seconds and tenths given to new images and applied by ButtonApplyDefaultTime_Click. The
        /// starting values 0 and 1 give 0.1 seconds, the smallest time
        /// ComboBoxDefault_SelectionChanged allows.
        /// </summary>
        public static readonly DependencyProperty DefaultTimeSecondsProperty = DependencyProperty.Register(
                        "DefaultTimeSeconds", typeof(int), typeof(MainWindow),
                        new UIPropertyMetadata(0));
        public int DefaultTimeSeconds
        {
            get { return (int)GetValue(DefaultTimeSecondsProperty); }
            set { SetValue(DefaultTimeSecondsProperty, value); }
        }

        public static readonly DependencyProperty DefaultTimeDecimalPlacesProperty = DependencyProperty.Register(
                        "DefaultTimeDecimalPlaces", typeof(int), typeof(MainWindow),
                        new UIPropertyMetadata(1));
        public int DefaultTimeDecimalPlaces
        {
            get { return (int)GetValue(DefaultTimeDecimalPlacesProperty); }
            set { SetValue(DefaultTimeDecimalPlacesProperty, value); }
        }

        /// <summary>
        /// Choice lists for the time combo boxes: seconds 0 to 25 and tenths 0 to 9, filled in the
        /// constructor. The selection handlers cut the combinations 0.0 and 25.6 to 25.9 back into
        /// range.
        /// </summary>
        public static readonly DependencyProperty PossibleTimeSecondsProperty = DependencyProperty.Register(
                        "PossibleTimeSeconds", typeof(List<int>), typeof(MainWindow),
                        new UIPropertyMetadata(null));
        public List<int> PossibleTimeSeconds
        {
            get { return (List<int>)GetValue(PossibleTimeSecondsProperty); }
            set { SetValue(PossibleTimeSecondsProperty, value); }
        }

        public static readonly DependencyProperty PossibleTimeDecimalPlacesProperty = DependencyProperty.Register(
                        "PossibleTimeDecimalPlaces", typeof(List<int>), typeof(MainWindow),
                        new UIPropertyMetadata(null));
        public List<int> PossibleTimeDecimalPlaces
        {
            get { return (List<int>)GetValue(PossibleTimeDecimalPlacesProperty); }
            set { SetValue(PossibleTimeDecimalPlacesProperty, value); }
        }

        /// <summary>
        /// Starts Hidden. It is shown while images or firmware are sent and hidden or collapsed
        /// again when they finish.
        /// </summary>
        public static readonly DependencyProperty ProgressVisibilityProperty = DependencyProperty.Register(
                        "ProgressVisibility", typeof(Visibility), typeof(MainWindow),
                        new UIPropertyMetadata(Visibility.Hidden));
        public Visibility ProgressVisibility
        {
            get { return (Visibility)GetValue(ProgressVisibilityProperty); }
            set { SetValue(ProgressVisibilityProperty, value); }
        }

        /// <summary>
        /// Percentage from 0 to 100. It is fed by the progress events of the transfer worker and of
        /// the firmware updater.
        /// </summary>
        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
                        "Progress", typeof(int), typeof(MainWindow),
                        new UIPropertyMetadata(0));
        public int Progress
        {
            get { return (int)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }

        /// <summary>
        /// May hold a folder or a file. File.Exists tells them apart: an existing file is
        /// overwritten directly by Save, anything else only serves as the start folder of the file
        /// dialogs.
        /// </summary>
        public string DefaultSavePath { get; set; }

        /// <summary>
        /// Upper limit on the number of images. Adding, copying and cloning refuse to go past it,
        /// and the transfer refuses a configuration that holds more.
        /// </summary>
        private const int MaxMatrixData = 1000;
        /// <summary>
        /// Null means not connected. ButtonConnect_Click uses this test to decide whether a click
        /// connects or disconnects.
        /// </summary>
        private SerialPort deviceconnection = null;
        /// <summary>
        /// Created only after the port has opened and set to null again by Disconnect. Every
        /// command goes through it.
        /// </summary>
        private ComPortDevice devicecommunication = null;
        /// <summary>
        /// While running, it resends the current image on each tick. MenuItemShowLedMatrix_Click
        /// starts it, and the handlers for text preview, normal mode and disconnect stop it.
        /// </summary>
        private DispatcherTimer previewTimer = null;
        /// <summary>
        /// A single worker reused for every image transfer. The transfer handler checks IsBusy
        /// before it starts another run.
        /// </summary>
        private BackgroundWorker programmDataWriter = null;

        #region constructor & Furhter Window Map

        public MainWindow()
        {
            InitializeComponent();

            // A new session starts in the user's documents folder. It is a folder, not a file, so
            // the first Save opens the dialog.
            DefaultSavePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            programmDataWriter = new BackgroundWorker();
            programmDataWriter.ProgressChanged += new ProgressChangedEventHandler(MatrixDataWriter_ProgressChanged);
            programmDataWriter.DoWork += new DoWorkEventHandler(MatrixDataWriter_DoWork);
            programmDataWriter.RunWorkerCompleted += new RunWorkerCompletedEventHandler(MatrixDataWriter_RunWorkerCompleted);
            // ReportProgress throws an InvalidOperationException unless WorkerReportsProgress is
            // true.
            programmDataWriter.WorkerReportsProgress = true;

            previewTimer = new DispatcherTimer();
            // 200 ms, so the preview sends up to five images per second.
            previewTimer.Interval = new TimeSpan(0,0,0,0,200);
            previewTimer.Tick += new EventHandler(PreviewTimer_Tick);

            // The editor always needs a selected image, so the configuration starts with one empty
            // image. Setting CurrentLedMatrixData also builds the grid through
            // OnLedMatrixDataChanged.
            CurrentConfiguration = new MMM8x8Configuration();
            CurrentConfiguration.MatrixData.Add(new LedMatrixData());
            CurrentLedMatrixData = CurrentConfiguration.MatrixData[0];
            CopyLedMatrixData = new LedMatrixData();

            // Fills 0 to 9 for the tenths and, below, 0 to 25 for the seconds.
            PossibleTimeDecimalPlaces = new List<int>();
            for (int i = 0; i < 10; i++)
            {
                PossibleTimeDecimalPlaces.Add(i);
            }
            PossibleTimeSeconds = new List<int>();
            for (int i = 0; i < 26; i++)
            {
                PossibleTimeSeconds.Add(i);
            }

            // Finds the ports on startup and preselects the first matching one, so Connect can
            // work without a refresh.
            this.UpdateComports();

            // Marks the fresh configuration as unchanged, so closing or opening right away asks
            // nothing.
            this.configchanged = false;

            // The window is its own DataContext, so XAML bindings resolve against these dependency
            // properties.
            this.DataContext = this;
        }

        /// <summary>
        /// Tests the start element itself first and then each visual parent in turn. It returns the
        /// first element of type T, or null at the root. The drag and drop handlers use it to get
        /// from the element under the mouse to its ListViewItem.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current)
        where T : DependencyObject
        {
            do
            {
                if (current is T)
                {
                    return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            while (current != null);
            return null;
        }

        /// <summary>
        /// Static because dependency property callbacks are static; d is the window whose property
        /// changed. Each new image gets a fresh LedMatrix. A null value leaves the previous grid in
        /// place.
        /// </summary>
        private static void OnLedMatrixDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null)
            {
                MainWindow me = (MainWindow)d;
                me.CurrentLedMatrix = new LedMatrix((LedMatrixData)e.NewValue);
            }
        }

        #region private Helpers

        /// <summary>
        /// Rebuilds the port list from COMPortInfo. Only ports whose description contains "CP210x"
        /// are kept, and the earlier selection is dropped.
        /// </summary>
        private void UpdateComports()
        {
            this.Comports = new System.Collections.ObjectModel.ObservableCollection<string>();
            this.SelectedComport = string.Empty;

            List<COMPortInfo> comPortInfoList = COMPortInfo.GetCOMPortsInfo();

            foreach (COMPortInfo comPortInfo in comPortInfoList)
            {
                if (comPortInfo.Description.Contains("CP210x"))
                {
                    this.Comports.Add(comPortInfo.Name);
                    // The first port that passes the filter becomes the selection. Later matches
                    // are only listed. With no match, the selection stays empty.
                    if (this.SelectedComport == string.Empty)
                    {
                        this.SelectedComport = Comports[0];
                    }
                }
            }
        }
        #endregion

        #endregion

        #region window menu event handlers

        #region Datei

        /// <summary>
        /// Returns false for Cancel, which tells the caller to abort. No discards the changes.
        /// Yes saves to DefaultSavePath if that names an existing file, and otherwise asks for a
        /// name; a save that is cancelled or fails also returns false.
        /// </summary>
        private bool UnsavedConfiguration()
        {
            // No prompt appears when nothing changed since the last New, Open or successful save.
            if (this.configchanged == true)
            {
                MessageBoxResult ask = MessageBox.Show("Die Konfiguration wurde geändert. Möchten Sie die Änderungen speichern?",
                        "Ungespeicherte Daten", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                if (ask == MessageBoxResult.Cancel)
                {
                    return false;
                }
                else if (ask == MessageBoxResult.Yes)
                {
                    if (File.Exists(DefaultSavePath))
                    {
                        this.SaveMMM8x8Configuration(DefaultSavePath);
                    }
                    else
                    {
                        this.SaveMMM8x8Configuration();
                    }
                    // configchanged serves as the success signal. The save methods clear it only
                    // after Serialize returns, so a cancelled dialog or a failed write leaves it
                    // true and this returns false.
                    return !this.configchanged;
                }
            }
            // Reached when nothing changed or the user chose No. Either way the caller may go on.
            return true;
        }

        private void MenuNew_Click(object sender, RoutedEventArgs e)
        {
            if (this.UnsavedConfiguration())
            {
                this.Title = "Mini Matrix Modul 8x8";

                // Turns the last file path back into its folder, so the next Save asks for a name
                // instead of overwriting the previous file. A folder stays as it is.
                if (File.Exists(this.DefaultSavePath))
                {
                    this.DefaultSavePath = Path.GetDirectoryName(DefaultSavePath);
                }

                // Same starting state as in the constructor: one empty image, selected so that the
                // grid is rebuilt.
                this.CurrentConfiguration = new MMM8x8Configuration();
                this.CurrentConfiguration.MatrixData.Add(new LedMatrixData());
                this.CurrentLedMatrixData = this.CurrentConfiguration.MatrixData[0];

                // The new configuration counts as unchanged until the next edit.
                this.configchanged = false;
            }
        }

        private void MenuOpen_Click(object sender, RoutedEventArgs e)
        {
            this.OpenMMM8x8Configuration();
        }

        private void OpenMMM8x8Configuration()
        {
            if (this.UnsavedConfiguration())
            {
                // The dialog opens at DefaultSavePath, which is the folder or the file last used.
                Microsoft.Win32.OpenFileDialog ofd = new OpenFileDialog();
                ofd.InitialDirectory = this.DefaultSavePath;
                ofd.Filter = "XML-Dateien|*.xml";
                ofd.Title = "Öffnen einer MMM8x8 Konfiguration";

                if (ofd.ShowDialog() == true)
                {
                    XmlSerializer deserializer = new XmlSerializer(typeof(MMM8x8Configuration));
                    TextReader reader = null;
                    try
                    {
                        reader = new StreamReader(ofd.FileName);
                        // Deserialize finishes before the assignment. A file that cannot be parsed
                        // therefore leaves the previous configuration, DefaultSavePath and Title
                        // as they were.
                        this.CurrentConfiguration = (MMM8x8Configuration)deserializer.Deserialize(reader);
                        // A file with an empty image list gets one empty image, since the editor
                        // always selects MatrixData[0].
                        if (this.CurrentConfiguration.MatrixData.Count == 0)
                        {
                            this.CurrentConfiguration.MatrixData.Add(new LedMatrixData());
                        }
                        this.CurrentLedMatrixData = this.CurrentConfiguration.MatrixData[0];

                        this.configchanged = false;
                        // Only a file that was read becomes the one that Save writes to.
                        this.DefaultSavePath = ofd.FileName;
                        this.Title = "Mini Matrix Modul 8x8 - " + this.DefaultSavePath;
                    }
                    catch (Exception ee)
                    {
                        Console.WriteLine(ee.Message);
                        MessageBox.Show(string.Format("Fehler beim Öffnen: {0}", ee.Message));
                    }
                    finally
                    {
                        // reader is still null when the StreamReader constructor threw, for
                        // example on a missing file.
                        if (reader != null)
                        {
                            reader.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same test as UnsavedConfiguration and Ctrl+S: an existing file is overwritten
        /// without a dialog, otherwise Save As runs.
        /// </summary>
        private void MenuSave_Click(object sender, RoutedEventArgs e)
        {
            if (File.Exists(DefaultSavePath))
            {
                this.SaveMMM8x8Configuration(DefaultSavePath);
            }
            else
            {
                this.SaveMMM8x8Configuration();
            }

        }

        private void MenuSaveAs_Click(object sender, RoutedEventArgs e)
        {
            this.SaveMMM8x8Configuration();
        }

        private void SaveMMM8x8Configuration()
        {
            // Save As. The chosen name becomes DefaultSavePath before the write, so later Saves go
            // to it without asking.
            Microsoft.Win32.SaveFileDialog sfd = new SaveFileDialog();
            sfd.InitialDirectory = this.DefaultSavePath;
            sfd.Filter = "XML-Dateien|*.xml";
            sfd.Title = "Speichern der MMM8x8 Konfiguration";

            // A cancelled dialog writes nothing and leaves configchanged as it was.
            if (sfd.ShowDialog() == true)
            {
                this.DefaultSavePath = sfd.FileName;
                this.SaveMMM8x8Configuration(this.DefaultSavePath);
            }
        }

        private void SaveMMM8x8Configuration(String filename)
        {
            // The title shows the target name before the write and keeps it even if the write
            // fails.
            this.Title = "Mini Matrix Modul 8x8 - " + filename;

            // The outer try catches failures of the StreamWriter constructor, such as a bad path
            // or a refused access. The inner one catches serializer errors, and its finally closes
            // the writer that did open.
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(MMM8x8Configuration));
                TextWriter writer = new StreamWriter(filename);
                try
                {
                    serializer.Serialize(writer, this.CurrentConfiguration);
                    // Set only after a full Serialize, which is what UnsavedConfiguration reads as
                    // a successful save.
                    this.configchanged = false;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    MessageBox.Show(string.Format("Fehler beim Speichern: {0}", e.Message));
                }
                finally
                {
                    writer.Close();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                MessageBox.Show(string.Format("Fehler beim Speichern: {0}", e.Message));
            }
        }

        private void MenuExit_Click(object sender, RoutedEventArgs e)
        {
            // Close only runs when the user did not cancel the unsaved-changes prompt.
            if (this.UnsavedConfiguration())
            {
                this.Close();
            }
        }

        #endregion

        #region Transmission

        private void MenuItemTransferMatrixData_Click(object sender, RoutedEventArgs e)
        {
            // RunWorkerAsync requires the worker to be idle, so a second transfer waits for the
            // first to end.
            if (this.programmDataWriter.IsBusy)
            {
                MessageBox.Show("Die Bilder werden gerade übertragen.", "Übertragung läuft");
                return;
            }

            // The device takes at most MaxMatrixData images. A loaded file may hold more, since
            // the add limits apply only in the editor.
            if (this.CurrentConfiguration.MatrixData.Count > MaxMatrixData)
            {
                MessageBox.Show("Die Konfiguration beinhaltet zuviele Bilder, es können maximal " + MaxMatrixData + " Bilder gespeichert werden.",
                                "Zuviele Bilder");
                return;
            }

            this.ProgressVisibility = Visibility.Visible;
            this.Progress = 0;
            // Turns every image into its display bytes on the UI thread. The worker then handles
            // plain byte arrays and no data objects bound to the window.
            List<Byte[]> matrixdatalist = new List<byte[]>();
            foreach (LedMatrixData ledmatrixdata in this.CurrentConfiguration.MatrixData)
            {
                matrixdatalist.Add(ledmatrixdata.GetDisplayData());
            }
            // The list arrives in MatrixDataWriter_DoWork as e.Argument.
            this.programmDataWriter.RunWorkerAsync(matrixdatalist);
        }

        /// <summary>
        /// Runs on the UI thread after DoWork. A non-null e.Result is the error text set by DoWork.
        /// Null means every image was answered.
        /// </summary>
        private void MatrixDataWriter_RunWorkerCompleted(Object sender, RunWorkerCompletedEventArgs e)
        {
            this.ProgressVisibility = Visibility.Hidden;
            if (e.Result != null)
            {
                MessageBox.Show(e.Result.ToString());
            }
            else
            {
                if (this.Connected)
                {
                    try
                    {
                        // After a full transfer, sends the same command 'A' that
                        // MenuItemNormalMode_Click sends. Here and everywhere below, an empty
                        // response counts as failure.
                        byte[] response = this.devicecommunication.SendCommandToDevice((byte)'A', new byte[0], 10);

                        if (response.Length == 0)
                        {
                            MessageBox.Show("Der Normalmodus konnte nicht gestartet werden");
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Der Normalmodus konnte nicht gestartet werden.\r\n" + ex.Message);
                        this.Disconnect();
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a worker thread. Each image is sent as one command with its display bytes: 'G'
        /// for the first, 'I' for all later ones. An empty response stops the loop and stores an
        /// error text naming the image.
        /// </summary>
        private void MatrixDataWriter_DoWork(Object sender, DoWorkEventArgs e)
        {
            try
            {
                int curindex=0;
                List<Byte[]> matrixdatalist = (List<Byte[]>)e.Argument;
                // Taken once, because Disconnect nulls the field. The closed port then ends the
                // transfer as a failure.
                ComPortDevice device = this.devicecommunication;
                foreach (Byte[] displaydata in matrixdatalist)
                {
                    Byte command = (byte)'I';
                    if (curindex == 0)
                    {
                        command = (byte)'G';
                    }
                    // Counted before the send, so the error text numbers images from 1 and the
                    // last image reports 100.
                    curindex++;
                    byte[] response = device.SendCommandToDevice(command, displaydata, 10, 200);
                    if (response.Length == 0)
                    {
                        e.Result = "Bild " + curindex + " konnte nicht gespeichert werden";
                        break;
                    }
                    // Integer percentage. With 3 images the reports are 100/3 = 33, 200/3 = 66 and
                    // 300/3 = 100.
                    this.programmDataWriter.ReportProgress(curindex * 100 / matrixdatalist.Count);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the transfer, and its message is passed on to
                // RunWorkerCompleted through e.Result.
                e.Result = "Die Bilder konnten nicht gespeichert werden.\r\n" + ex.Message;
                // Disconnect writes dependency properties owned by the UI thread, so it is run
                // there with Dispatcher.Invoke, which waits for it to finish.
                this.Dispatcher.Invoke(new Action(this.Disconnect));
            }
        }

        private void MatrixDataWriter_ProgressChanged(Object sender, ProgressChangedEventArgs e)
        {
            // Raised on the UI thread, where Progress may be set.
            this.Progress = e.ProgressPercentage;
        }

        private void MenuItemTransferText_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Encoding.ASCII turns characters outside 0 to 127, such as umlauts, into '?'. The
                // text is stored with command 'J'.
                byte[] response = this.devicecommunication.SendCommandToDevice((byte)'J',
                                    System.Text.Encoding.ASCII.GetBytes(this.CurrentConfiguration.MovingText), 10,
                                    1000);

                if (response.Length == 0)
                {
                    MessageBox.Show("Der Lauftext konnte nicht gespeichert werden");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Der Lauftext konnte nicht gespeichert werden.\r\n" + ex.Message);
                this.Disconnect();
            }
        }

        #endregion

        #region Preview

        /// <summary>
        /// Does nothing while disconnected. Once command 'B' is answered, the timer sends the
        /// current image on each tick.
        /// </summary>
        private void MenuItemShowLedMatrix_Click(object sender, RoutedEventArgs e)
        {
            if (this.Connected)
            {
                try
                {
                    byte[] response = this.devicecommunication.SendCommandToDevice((byte)'B', new byte[0], 10);

                    if (response.Length == 0)
                    {
                        MessageBox.Show("Die Bildvorschau konnte nicht gestartet werden");
                    }
                    else
                    {
                        this.previewTimer.Start();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Die Bildvorschau konnte nicht gestartet werden.\r\n" + ex.Message);
                    this.Disconnect();
                }
            }
        }

        private void MenuItemShowText_Click(object sender, RoutedEventArgs e)
        {
            // Stops the image preview first, so no further 'D' frames follow the text commands.
            if (this.previewTimer.IsEnabled)
            {
                this.previewTimer.Stop();
            }

            if (this.Connected)
            {
                try
                {
                    // Command 'C' starts the text preview. Only after it is answered is the text
                    // sent with 'E', ASCII-encoded as for the stored text.
                    byte[] response = this.devicecommunication.SendCommandToDevice((byte)'C', new byte[0], 10);

                    if (response.Length == 0)
                    {
                        MessageBox.Show("Die Textvorschau konnte nicht gestartet werden");
                    }
                    else
                    {
                        response = this.devicecommunication.SendCommandToDevice((byte)'E',
                            System.Text.Encoding.ASCII.GetBytes(this.CurrentConfiguration.MovingText), 10);

                        if (response.Length == 0)
                        {
                            MessageBox.Show("Der Vorschautext konnte nicht gesendet werden");
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Die Textvorschau konnte nicht durchgeführt werden.\r\n" + ex.Message);
                    this.Disconnect();
                }
            }
        }

        private void ButtonApplyTextSpeed_Click(object sender, RoutedEventArgs e)
        {
            if (this.Connected)
            {
                try
                {
                    // The text speed goes out as a single payload byte.
                    byte[] response = this.devicecommunication.SendCommandToDevice((byte)'F',
                                                new byte[1] { this.CurrentConfiguration.TextSpeed }, 10);

                    if (response.Length == 0)
                    {
                        MessageBox.Show("Die Textgeschwindigkeit konnte nicht gesetzt werden");
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Die Textgeschwindigkeit konnte nicht gesetzt werden.\r\n" + ex.Message);
                    this.Disconnect();
                }
            }
        }

        private void MenuItemNormalMode_Click(object sender, RoutedEventArgs e)
        {
            // Stops the preview timer so its next tick does not send an image after the switch
            // back to normal mode.
            if (this.previewTimer.IsEnabled)
            {
                this.previewTimer.Stop();
            }

            if (this.Connected)
            {
                try
                {
                    byte[] response = this.devicecommunication.SendCommandToDevice((byte)'A', new byte[0], 10);

                    if (response.Length == 0)
                    {
                        MessageBox.Show("Der Normalmodus konnte nicht gestartet werden");
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Der Normalmodus konnte nicht gestartet werden.\r\n" + ex.Message);
                    this.Disconnect();
                }
            }
        }

        #endregion

        #region Firmware

        /// <summary>
        /// After the user confirms, the connection is closed whether the reset command succeeded,
        /// failed or threw.
        /// </summary>
        private void MenuItemStartFactoryReset_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Beim Werksreset gehen alle gespeicherten Daten verloren. \r\n"+
                                "Wollen Sie den Werksreset wirklich starten?", "Werksreset starten",
                                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    byte[] response = this.devicecommunication.SendCommandToDevice((byte)'X', new byte[0], 10);

                    if (response.Length == 0)
                    {
                        MessageBox.Show("Der Werksreset konnte nicht gestartet werden");
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Der Werksreset konnte nicht gestartet werden.\r\n" + ex.Message);
                }

                this.Disconnect();
            }
        }
        /// <summary>
        /// Command '!' is sent after confirmation. Any response, empty or not, is followed by a
        /// disconnect, but an exception leaves the connection open.
        /// </summary>
        private void MenuItemStartBootloader_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Wenn der Bootloader gestartet ist können Sie nur über "+
                                "trennen und wiederherstellen der Spannungsversorgung oder durch ein Update der "+
                                "Firmware das Gerät wieder benutzen. \r\n"+
                                "Wollen Sie den Bootloader wirklich starten?", "Bootloader starten",
                                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    byte[] response = this.devicecommunication.SendCommandToDevice((byte)'!', new byte[0], 20);

                    if (response.Length == 0)
                    {
                        MessageBox.Show("Der Bootloader konnte nicht gestartet werden");
                    }
                    
                    this.Disconnect();
                }
                catch (Exception ex)
                {

                    this.ProgressVisibility = Visibility.Collapsed;
                    MessageBox.Show("Der Bootloader konnte nicht gestartet werden.\r\n" + ex.Message);
                }
            }
        }

        /// <summary>
        /// The firmware update needs a port name, so an empty selection stops it before the
        /// confirmation prompt.
        /// </summary>
        private void MenuItemStartFirmwareUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (this.SelectedComport == string.Empty)
            {
                MessageBox.Show("Es ist kein UM2102 angeschlossen oder ausgewählt. " +
                                "Bitte schließen Sie ein UM2102 an " +
                                "und aktualisieren Sie die Liste der Comports.",
                                "Kein UM2102 angeschlossen",
                                MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            if (MessageBox.Show("Um das Firmwareupdate zu starten muss das Gerät im Bootloader sein. \r\n" +
                                "Wollen Sie das Firmwareupdate wirklich starten?", "Firmwareupdate starten",
                                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Frees the port, since a serial port can be open in only one place and
                // FirmwareUpdater opens it by name.
                if (this.Connected == true)
                {
                    this.Disconnect();
                }

                this.UpdateFirmware();
            }
        }

        /// <summary>
        /// The update reads its file from the documents folder, not from DefaultSavePath. Both
        /// handlers are attached before Start, so no event of the update is missed.
        /// </summary>
        private void UpdateFirmware()
        {
            Microsoft.Win32.OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "Firmware-Dateien|*.enc";
            ofd.Title = "Öffnen einer Firmware-Datei";
            ofd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            if (ofd.ShowDialog() == true)
            {
                FirmwareUpdater fwu = new FirmwareUpdater();
                this.Progress = 0;
                this.ProgressVisibility = Visibility.Visible;

                fwu.ProgressChanged += new ProgressChangedEventHandler(FirmwareUpdater_ProgressChanged);
                fwu.RunWorkerCompleted += new RunWorkerCompletedEventHandler(FirmwareUpdater_RunWorkerCompleted);

                fwu.Start(this.SelectedComport, ofd.FileName);
            }
        }

        private void FirmwareUpdater_RunWorkerCompleted(Object sender, RunWorkerCompletedEventArgs e)
        {
            // Hides the progress bar and shows the text the updater left in e.Result.
            this.ProgressVisibility = Visibility.Collapsed;
            MessageBox.Show(this, e.Result.ToString(), "Firmwareupdate");
        }

        private void FirmwareUpdater_ProgressChanged(Object sender, ProgressChangedEventArgs e)
        {
            // Reuses the window's progress bar for the firmware update.
            this.Progress = e.ProgressPercentage;
        }

        #endregion

        #region Led Matrix

        private void BtnDisplayCopy_Click(object sender, RoutedEventArgs e)
        {
            this.CopyLedMatrix();
        }

        private void CopyLedMatrix()
        {
            // Copies the LED states of the visible grid into the clipboard image. The clipboard
            // stays a separate object, so later edits do not change it.
            this.CopyLedMatrixData.SetLeds(this.CurrentLedMatrix);
        }

        private void BtnDisplayPaste_Click(object sender, RoutedEventArgs e)
        {
            this.PasteLedMatrix();
        }
        
        /// <summary>
        /// Builds a new grid from the clipboard and stores its states into the current image. The
        /// current image receives LED states only and never the clipboard object itself.
        /// </summary>
        private void PasteLedMatrix()
        {
            this.CurrentLedMatrix = new LedMatrix(CopyLedMatrixData);
            this.CurrentLedMatrixData.SetLeds(this.CurrentLedMatrix);
            this.configchanged = true;
        }

        private void BtnDisplayPasteActive_Click(object sender, RoutedEventArgs e)
        {
            this.PasteActiveLedMatrix();
        }

        private void PasteActiveLedMatrix()
        {
            // CombineMatrix applies the clipboard image onto the existing grid in place, and
            // SetLeds then stores the combined result.
            this.CurrentLedMatrix.CombineMatrix(CopyLedMatrixData);
            this.CurrentLedMatrixData.SetLeds(this.CurrentLedMatrix);
            this.configchanged = true;
        }

        private void BtnDisplayRemoveActive_Click(object sender, RoutedEventArgs e)
        {
            // Same order as PasteActiveLedMatrix, with InverseCombineMatrix applied to the grid
            // instead.
            this.CurrentLedMatrix.InverseCombineMatrix(CopyLedMatrixData);
            this.CurrentLedMatrixData.SetLeds(this.CurrentLedMatrix);
            this.configchanged = true;
        }

        private void BtnDisplayAllInActive_Click(object sender, RoutedEventArgs e)
        {
            this.InActivateMatrix();
        }

        private void InActivateMatrix()
        {
            // The guard covers the moment before any image is selected. Without it SetLeds would
            // be called on null.
            if (this.CurrentLedMatrix != null && this.CurrentLedMatrixData != null)
            {
                foreach (SingleLed led in this.CurrentLedMatrix.Leds)
                {
                    led.LedInActive();
                }
                this.CurrentLedMatrixData.SetLeds(this.CurrentLedMatrix);
                this.configchanged = true;
            }
        }

        private void BtnDisplayAllActive_Click(object sender, RoutedEventArgs e)
        {
            this.ActivateMatrix();
        }

        private void ActivateMatrix()
        {
            if (this.CurrentLedMatrix != null && this.CurrentLedMatrixData != null)
            {
                foreach (SingleLed led in this.CurrentLedMatrix.Leds)
                {
                    led.LedActive();
                }
                this.CurrentLedMatrixData.SetLeds(this.CurrentLedMatrix);
                this.configchanged = true;
            }
        }

        private void BtnDisplayAllInvert_Click(object sender, RoutedEventArgs e)
        {
            this.InvertMatrix();
        }

        /// <summary>
        /// Toggles every LED and stores the result. Calling it twice gives back the original image.
        /// </summary>
        private void InvertMatrix()
        {
            if (this.CurrentLedMatrix != null && this.CurrentLedMatrixData != null)
            {
                foreach (SingleLed led in this.CurrentLedMatrix.Leds)
                {
                    led.LedToggle();
                }
                this.CurrentLedMatrixData.SetLeds(this.CurrentLedMatrix);
                this.configchanged = true;
            }
        }

        #endregion

        #region Info

        private void MenuItemInfo_Click(object sender, RoutedEventArgs e)
        {
            AboutDialog ab = new AboutDialog();
            ab.Owner = this;
            if (this.Connected == true)
            {
                try
                {
                    // Command 'v' asks for the firmware version. Bytes 3 to 8 of the response are
                    // read as three 16-bit numbers, high byte first: bytes 0,1,0,2,1,0 give
                    // "Firmwareversion 1.2.256".
                    byte[] version = this.devicecommunication.SendCommandToDevice((byte)'v', new byte[0], 15);

                    // A response shorter than 9 bytes leaves the dialog's own version text in
                    // place.
                    if (version.Length >= 9)
                    {
                        ab.ApplicationVersionString = "Firmwareversion " + (version[3] * 256 + version[4]) + "." + (version[5] * 256 + version[6]) + "." + (version[7] * 256 + version[8]);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Die Firmwareversion konnte nicht ausgelesen werden.\r\n" + ex.Message);
                    this.Disconnect();
                }
            }

            // Shown in every case, also when not connected or after a failed query.
            ab.ShowDialog();
        }

        #endregion

        #endregion

        #region events reacting on actions / ui interaction

        #region private Helpers

        /// <summary>
        /// Set by every edit and cleared by New, Open and a successful save. UnsavedConfiguration
        /// decides from it whether to ask.
        /// </summary>
        private bool configchanged=false;

        #endregion

        #region individual Led Matrix buttons

        private void EllipseClick(object sender, MouseButtonEventArgs e)
        {
            // The ellipse's DataContext is a SingleLed of CurrentLedMatrix. Toggling it changes
            // the grid, and SetLeds stores the change.
            SingleLed led = (SingleLed)((System.Windows.Shapes.Ellipse)sender).DataContext;
            led.LedToggle();
            if (this.CurrentLedMatrix != null && this.CurrentLedMatrixData != null)
            {
                this.CurrentLedMatrixData.SetLeds(this.CurrentLedMatrix);
                this.configchanged = true;
            }
        }

        /// <summary>
        /// Drawing by dragging: each LED the pointer enters with the left button held is toggled.
        /// Entering an LED a second time toggles it back.
        /// </summary>
        private void EllipseEnter(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                SingleLed led = (SingleLed)((System.Windows.Shapes.Ellipse)sender).DataContext;
                led.LedToggle();
                if (this.CurrentLedMatrix != null && this.CurrentLedMatrixData != null)
                {
                    this.CurrentLedMatrixData.SetLeds(this.CurrentLedMatrix);
                    this.configchanged = true;
                }
            }
        }

        #endregion

        #region Connect Button

        private void ButtonUpdateComPorts_Click(object sender, RoutedEventArgs e)
        {
            this.UpdateComports();
        }

        private void ButtonConnect_Click(object sender, RoutedEventArgs e)
        {
            if (this.deviceconnection == null)
            {
                if (this.SelectedComport == string.Empty)
                {
                    MessageBox.Show("Es ist kein UM2102 angeschlossen oder ausgewählt. "+
                                    "Bitte schließen Sie ein UM2102 an "+
                                    "und aktualisieren Sie die Liste der Comports.",
                                    "Kein UM2102 angeschlossen",
                                    MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                // Fixed line settings: 38400 baud, 8 data bits, no parity, one stop bit.
                this.deviceconnection = new SerialPort(this.SelectedComport, 38400, Parity.None, 8, StopBits.One);

                try
                {
                    // A failed Open only shows a message. The IsOpen test below then decides the
                    // outcome.
                    this.deviceconnection.Open();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Die Verbindung konnte nicht aufgebaut werden.\r\n" + ex.Message);
                }

                if (this.deviceconnection.IsOpen)
                {
                    this.ConnectString = "Verbindung zu " + this.SelectedComport + " trennen";
                    this.Connected = true;
                    this.NotConnected = false;
                    this.devicecommunication = new ComPortDevice(this.deviceconnection);
                }
                else 
                {
                    // Clearing the field after a failed open makes the next click try to connect
                    // again instead of disconnecting.
                    this.deviceconnection = null;
                }
            }
            else
            {
                this.Disconnect();
            }
        }

        private void Disconnect()
        {
            // The timer is stopped first so no tick uses the port while it closes.
            if (this.previewTimer.IsEnabled)
            {
                this.previewTimer.Stop();
            }

            // A preview tick or the transfer worker can disconnect while the message box of another
            // failure is open. That failure's Disconnect then finds the connection gone.
            if (this.deviceconnection == null)
            {
                return;
            }
            // Closes the port before both fields are cleared. Connected turning false then stops
            // any timer tick that is still running.
            this.deviceconnection.Close();
            this.deviceconnection = null;
            this.devicecommunication = null;
            this.ConnectString = "Verbindung mit ComPort aufbauen";
            this.Connected = false;
            this.NotConnected = true;
        }
        #endregion
        
        #region Preview Timer

        private void PreviewTimer_Tick(object sender, EventArgs e)
        {
            // Each tick checks the connection, so the timer stops itself once the port is gone.
            if (this.Connected)
            {
                try
                {
                    // Command 'D' sends the current image's display bytes on every tick. Edits
                    // therefore show on the device within about 200 ms.
                    byte[] response = this.devicecommunication.SendCommandToDevice((byte)'D', this.CurrentLedMatrixData.GetDisplayData(), 10);
                    
                    if (response.Length == 0)
                    {
                        // Stopped before the message box, which pumps messages and would let
                        // further ticks run.
                        this.previewTimer.Stop();
                        MessageBox.Show("Das Vorschaubild konnte nicht gesendet werden");
                    }
                }
                catch (Exception ex)
                {
                    // Stopped before the message box for the same reason as above, then the
                    // connection is closed.
                    this.previewTimer.Stop();
                    MessageBox.Show("Das Vorschaubild konnte nicht gesendet werden.\r\n" + ex.Message);
                    this.Disconnect();
                }
            }
            else
            {
                this.previewTimer.Stop();
            }
        }

        #endregion

        #region Drag Drop handling for adding new element

        private void ListViewMatrixData_DragEnter(object sender, DragEventArgs e)
        {
            // Shows no drop effect for data without the "myLedMatrixData" format, or when sender
            // and e.Source are the same element.
            if (!e.Data.GetDataPresent("myLedMatrixData") || sender == e.Source)
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void ListViewMatrixData_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("myLedMatrixData"))
            {
                // The dragged object is the LedMatrixData itself, as packed by
                // ListViewMatrixData_PreviewMouseMove, not a copy.
                LedMatrixData frommatrixdata = (LedMatrixData)e.Data.GetData("myLedMatrixData");
                ListViewItem targetitem = FindAncestor<ListViewItem>((DependencyObject)e.OriginalSource);
                if (targetitem != null)
                {
                    LedMatrixData targetmatrixdata = (LedMatrixData)((ListView)sender).ItemContainerGenerator.ItemFromContainer(targetitem);
                    // The target index is taken before the removal. In [A,B,C,D], dropping A on C
                    // gives index 2, then [B,C,D], then [B,C,A,D], so the item lands after C.
                    // Dropping D on B gives index 1, then [A,D,B,C], so it lands before B.
                    int targetindex = this.CurrentConfiguration.MatrixData.IndexOf(targetmatrixdata);
                    this.CurrentConfiguration.MatrixData.Remove(frommatrixdata);
                    this.CurrentConfiguration.MatrixData.Insert(targetindex, frommatrixdata);
                }
                else
                {
                    // A drop outside any item moves the image to the end of the list.
                    this.CurrentConfiguration.MatrixData.Remove(frommatrixdata);
                    this.CurrentConfiguration.MatrixData.Add(frommatrixdata);
                }

                // The moved image becomes the current one and is shown in the grid.
                this.CurrentLedMatrixData = frommatrixdata;
                this.configchanged = true;
            }
        }

        /// <summary>
        /// Mouse position at the last button press, relative to the window's root.
        /// </summary>
        private Point startPoint;

        private void ListViewMatrixData_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            Point mousePos = e.GetPosition(null);
            // A movement beyond the system drag distance counts as a drag. startPoint is recorded
            // in PreviewMouseDown.
            bool move = Math.Abs(this.startPoint.X - mousePos.X) > SystemParameters.MinimumHorizontalDragDistance ||
                        Math.Abs(this.startPoint.Y - mousePos.Y) > SystemParameters.MinimumVerticalDragDistance;

            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                if (move)
                {
                    ListView listView = (ListView)sender;
                    ListViewItem draggedItem =
                        FindAncestor<ListViewItem>((DependencyObject)e.OriginalSource);
                    if (draggedItem != null)
                    {
                        LedMatrixData draggedMatrixData =
                            (LedMatrixData)listView.ItemContainerGenerator.ItemFromContainer(
                                                            draggedItem);

                        DataObject dragData = new DataObject("myLedMatrixData", draggedMatrixData);

                        // DoDragDrop blocks until the drop is done, so ListViewMatrixData_Drop
                        // runs inside this call. The item moves; it is not copied.
                        DragDrop.DoDragDrop(
                            draggedItem, dragData, DragDropEffects.Move);
                    }
                }
            }
        }

        private void ListViewMatrixData_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            this.startPoint = e.GetPosition(null);
        }

        #endregion

        #region ListView Enlement Actions: Delete, Copy, Add

        private void ImageMatrixDataDelete_MouseUp(object sender, MouseButtonEventArgs e)
        {
            LedMatrixData ledmatrixdata = (LedMatrixData)((Image)sender).DataContext;
            int index = this.CurrentConfiguration.MatrixData.IndexOf(ledmatrixdata);
            // Only when the deleted image is the current one, and others remain, must a new
            // current image be chosen.
            if (this.CurrentConfiguration.MatrixData.IndexOf(this.CurrentLedMatrixData) == index &&
                this.CurrentConfiguration.MatrixData.Count > 1)
            {
                this.CurrentConfiguration.MatrixData.Remove(ledmatrixdata);
                if (index > 0)
                {
                    // Selects the image before the deleted one: deleting index 2 of [A,B,C,D]
                    // selects B. Deleting index 0 selects the new first image.
                    this.CurrentLedMatrixData = this.CurrentConfiguration.MatrixData[index - 1];
                }
                else
                {
                    this.CurrentLedMatrixData = this.CurrentConfiguration.MatrixData[0];
                }
            }
            else
            {
                // Deleting another image leaves the current one selected. This branch also deletes
                // the only image, which the check below replaces.
                this.CurrentConfiguration.MatrixData.Remove(ledmatrixdata);
            }

            if (this.CurrentConfiguration.MatrixData.Count == 0)
            {
                // The list is never left empty. AddNewLedMatrix adds a fresh image with the
                // default time and selects it.
                this.AddNewLedMatrix();
            }
            this.configchanged = true;
        }

        private void ImageMatrixDataCopy_MouseUp(object sender, MouseButtonEventArgs e)
        {
            LedMatrixData ledmatrixdata = (LedMatrixData)((Image)sender).DataContext;
            int index = this.CurrentConfiguration.MatrixData.IndexOf(ledmatrixdata);

            if (this.CurrentConfiguration.MatrixData.Count < MaxMatrixData)
            {
                // The copy constructor makes a separate image, so editing the copy does not change
                // the source.
                LedMatrixData insertledmatrixdata = new LedMatrixData(ledmatrixdata);
                // Placed directly after its source and selected. ScrollIntoView brings it into
                // view in a long list.
                this.CurrentConfiguration.MatrixData.Insert(index + 1, insertledmatrixdata);
                this.CurrentLedMatrixData = this.CurrentConfiguration.MatrixData[index + 1];
                this.configchanged = true;
                SequenceListView.ScrollIntoView(CurrentLedMatrixData);
            }
            else
            {
                MessageBox.Show("Es können maximal " + MaxMatrixData + " Bilder auf dem MMM8x8 gespeichert werden.",
                                "Zuviele Bilder", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private void ImageMatrixDataCopyEnd_MouseUp(object sender, MouseButtonEventArgs e)
        {
            LedMatrixData ledmatrixdata = (LedMatrixData)((Image)sender).DataContext;

            if (this.CurrentConfiguration.MatrixData.Count < MaxMatrixData)
            {
                LedMatrixData insertledmatrixdata = new LedMatrixData(ledmatrixdata);
                // Same as the copy above, but the copy goes to the end of the list.
                this.CurrentConfiguration.MatrixData.Add(insertledmatrixdata);
                this.CurrentLedMatrixData = this.CurrentConfiguration.MatrixData[this.CurrentConfiguration.MatrixData.Count - 1];
                this.configchanged = true;
                SequenceListView.ScrollIntoView(CurrentLedMatrixData);
            }
            else
            {
                MessageBox.Show("Es können maximal " + MaxMatrixData + " Bilder auf dem MMM8x8 gespeichert werden.",
                                "Zuviele Bilder", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private void ButtonAdd_Click(object sender, RoutedEventArgs e)
        {
            this.AddNewLedMatrix();
        }

        private void AddNewLedMatrix()
        {
            if (this.CurrentConfiguration.MatrixData.Count < MaxMatrixData)
            {
                LedMatrixData ledmatrixdata = new LedMatrixData();
                this.CurrentConfiguration.MatrixData.Add(ledmatrixdata);
                this.CurrentLedMatrixData = ledmatrixdata;
                // The time is set after the image is selected. New images take the default time,
                // not the time of the current image.
                ledmatrixdata.TimeDecimalPlaces = this.DefaultTimeDecimalPlaces;
                ledmatrixdata.TimeSeconds = this.DefaultTimeSeconds;
                this.configchanged = true;
                SequenceListView.ScrollIntoView(CurrentLedMatrixData);
            }
            else
            {
                MessageBox.Show("Es können maximal " + MaxMatrixData + " Bilder auf dem MMM8x8 gespeichert werden.",
                                "Zuviele Bilder", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        #endregion
        
        #region Image Left Right Up Down Events

        private void ImageUp_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Inside each block of 8 indices i*8 to i*8+7, every LED moves from j to j-1. Index 13
            // (i=1, j=5) goes to 12. The LED at j=0 drops out, and j=7 keeps its state from new
            // LedMatrix().
            LedMatrix newledmatrix = new LedMatrix();
            for (int i = 0; i < 8; i++)
            {
                for (int j = 1; j < 8; j++)
                {
                    newledmatrix.Leds[i * 8 + j - 1].IsActive = this.CurrentLedMatrix.Leds[i * 8 + j].IsActive;
                }
            }
            // A new grid object is assigned and then stored. CurrentLedMatrix has no change
            // callback, so nothing else reacts.
            this.CurrentLedMatrix = newledmatrix;
            this.CurrentLedMatrixData.SetLeds(this.CurrentLedMatrix);
            this.configchanged = true;
        }

        private void ImageDown_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Opposite of ImageUp: j moves to j+1 inside each block, so index 12 goes to 13. The
            // LED at j=7 drops out, and j=0 keeps its state from new LedMatrix().
            LedMatrix newledmatrix = new LedMatrix();
            for (int i = 0; i < 8; i++)
            {
                for (int j = 0; j < 7; j++)
                {
                    newledmatrix.Leds[i * 8 + j + 1].IsActive = this.CurrentLedMatrix.Leds[i * 8 + j].IsActive;
                }
            }
            this.CurrentLedMatrix = newledmatrix;
            this.CurrentLedMatrixData.SetLeds(this.CurrentLedMatrix);
            this.configchanged = true;
        }

        private void ImageLeft_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Moves whole blocks: block i goes to i-1, so index 13 (i=1, j=5) goes to 5. Block 0
            // drops out, and block 7 keeps its state from new LedMatrix().
            LedMatrix newledmatrix = new LedMatrix();
            for (int i = 1; i < 8; i++)
            {
                for (int j = 0; j < 8; j++)
                {
                    newledmatrix.Leds[(i - 1) * 8 + j].IsActive = this.CurrentLedMatrix.Leds[i * 8 + j].IsActive;
                }
            }
            this.CurrentLedMatrix = newledmatrix;
            this.CurrentLedMatrixData.SetLeds(this.CurrentLedMatrix);
            this.configchanged = true;
        }

        private void ImageRight_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Block i goes to i+1, so index 5 goes to 13. Block 7 drops out, and block 0 keeps its
            // state from new LedMatrix().
            LedMatrix newledmatrix = new LedMatrix();
            for (int i = 0; i < 7; i++)
            {
                for (int j = 0; j < 8; j++)
                {
                    newledmatrix.Leds[(i + 1) * 8 + j].IsActive = this.CurrentLedMatrix.Leds[i * 8 + j].IsActive;
                }
            }
            this.CurrentLedMatrix = newledmatrix;
            this.CurrentLedMatrixData.SetLeds(this.CurrentLedMatrix);
            this.configchanged = true;
        }

        private void ImageRotate_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Quarter turn: (i, j) goes to (7-j, i). Index 13 (i=1, j=5) lands at 2*8+1 = 17. Four
            // turns give back the original image, and no LED is lost.
            LedMatrix newledmatrix = new LedMatrix();
            for (int i = 0; i < 8; i++)
            {
                for (int j = 0; j < 8; j++)
                {
                    newledmatrix.Leds[(7 - j) * 8 + i].IsActive = this.CurrentLedMatrix.Leds[i * 8 + j].IsActive;
                }
            }
            this.CurrentLedMatrix = newledmatrix;
            this.CurrentLedMatrixData.SetLeds(this.CurrentLedMatrix);
            this.configchanged = true;
        }

        #endregion

        #region Time Settings

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The combo box's DataContext is the image row it belongs to.
            LedMatrixData lmd = (LedMatrixData)((ComboBox)sender).DataContext;
            // Keeps the time between 0.1 and 25.5 seconds without a message. 0 s with 0 tenths
            // becomes 0.1, and 25 s with 6 to 9 tenths becomes 25.5.
            if (lmd.TimeSeconds == 0 && lmd.TimeDecimalPlaces == 0)
            {
                lmd.TimeDecimalPlaces = 1;
            }
            else if (lmd.TimeSeconds == 25 && lmd.TimeDecimalPlaces >= 6)
            {
                lmd.TimeDecimalPlaces = 5;
            }

            this.configchanged = true;
        }

        private void ButtonApplyDefaultTime_Click(object sender, RoutedEventArgs e)
        {
            // Overwrites the time of every image with the default time, including times set by
            // hand.
            foreach (LedMatrixData matrixdata in this.CurrentConfiguration.MatrixData)
            {
                matrixdata.TimeSeconds = this.DefaultTimeSeconds;
                matrixdata.TimeDecimalPlaces = this.DefaultTimeDecimalPlaces;
            }
            this.configchanged = true;
        }

        private void ComboBoxDefault_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same limits as ComboBox_SelectionChanged, but for the default time and with a
            // message telling the user about the correction.
            if (this.DefaultTimeSeconds == 0 && this.DefaultTimeDecimalPlaces == 0)
            {
                MessageBox.Show("Die minimale Anzeigedauer beträgt 0,1 Sekunden.",
                            "Anzeigedauer korrigiert",
                            MessageBoxButton.OK, MessageBoxImage.Asterisk);
                this.DefaultTimeDecimalPlaces = 1;
            }
            else if (this.DefaultTimeSeconds == 25 && this.DefaultTimeDecimalPlaces >= 6)
            {
                MessageBox.Show("Die maximale Anzeigedauer beträgt 25,5 Sekunden.",
                                "Anzeigedauer korrigiert",
                                MessageBoxButton.OK, MessageBoxImage.Asterisk);
                this.DefaultTimeDecimalPlaces = 5;
            }
        }
        #endregion

        #region moving text

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any change to the moving text marks the configuration as changed.
            this.configchanged = true;
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // A change of the text speed slider marks the configuration as changed.
            this.configchanged = true;
        }
        #endregion

        #region Shortcuts

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            // Shortcuts are skipped while the moving text box has focus, so Ctrl+C, Ctrl+V and the
            // others edit the text there.
            if (!this.MovingTextInput.IsFocused)
            {
                if (e.Key == Key.I && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
                {
                    this.InvertMatrix();
                }
                else if (e.Key == Key.A && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
                {
                    this.ActivateMatrix();
                }
                else if (e.Key == Key.N && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
                {
                    this.InActivateMatrix();
                }
                else if (e.Key == Key.C && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
                {
                    this.CopyLedMatrix();
                }
                else if (e.Key == Key.V && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
                {
                    this.PasteLedMatrix();
                }
                else if (e.Key == Key.H && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
                {
                    this.PasteActiveLedMatrix();
                }
                else if (e.Key == Key.O && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
                {
                    this.OpenMMM8x8Configuration();
                }
                else if (e.Key == Key.S && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
                {
                    // Same branch as MenuSave_Click. Ctrl+S overwrites an existing file without a
                    // dialog.
                    if (File.Exists(DefaultSavePath))
                    {
                        this.SaveMMM8x8Configuration(DefaultSavePath);
                    }
                    else
                    {
                        this.SaveMMM8x8Configuration();
                    }
                }
                else if (e.Key == Key.Delete  && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
                {
                    this.RemoveCurrentLedMatrix();
                }
                else if (e.Key == Key.Insert && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
                {
                    this.CloneCurrentLedMatrix();
                }
            }
        }

        private void BtnDisplayClone_Click(object sender, RoutedEventArgs e)
        {
            this.CloneCurrentLedMatrix();
        }
        private void CloneCurrentLedMatrix()
        {
            // Appends a copy of the current image at the end and selects it. Unlike
            // ImageMatrixDataCopy_MouseUp it neither inserts after the source nor scrolls.
            if (this.CurrentConfiguration.MatrixData.Count < MaxMatrixData)
            {
                LedMatrixData ledmatrixdata = new LedMatrixData(this.CurrentLedMatrixData);
                this.CurrentConfiguration.MatrixData.Add(ledmatrixdata);
                this.CurrentLedMatrixData = this.CurrentConfiguration.MatrixData[this.CurrentConfiguration.MatrixData.Count - 1];
                this.configchanged = true;
            }
            else
            {
                MessageBox.Show("Es können maximal " + MaxMatrixData + " Bilder auf dem MMM8x8 gespeichert werden.",
                                "Zuviele Bilder", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private void BtnDisplayRemove_Click(object sender, RoutedEventArgs e)
        {
            this.RemoveCurrentLedMatrix();
        }
        private void RemoveCurrentLedMatrix()
        {
            // Removes by the current image's position. If the list becomes empty, AddNewLedMatrix
            // fills and selects a new image before the selection below.
            int index = this.CurrentConfiguration.MatrixData.IndexOf(this.CurrentLedMatrixData);
            this.CurrentConfiguration.MatrixData.RemoveAt(index);
            if (this.CurrentConfiguration.MatrixData.Count == 0)
            {
                this.AddNewLedMatrix();
            }

            // The neighbour before the removed image becomes current. Removing C from [A,B,C]
            // selects B, and removing the first image selects the new first one.
            if (index > 0)
            {
                this.CurrentLedMatrixData = this.CurrentConfiguration.MatrixData[index - 1];
            }
            else
            {
                this.CurrentLedMatrixData = this.CurrentConfiguration.MatrixData[0];
            }

            this.configchanged = true;
        }
        #endregion

        #endregion
    }
}
