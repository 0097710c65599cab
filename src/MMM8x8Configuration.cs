using System;
using System.Collections.ObjectModel;

namespace MMM8x8
{
    /// <summary>
    /// What Open and Save read and write with XmlSerializer: the frame sequence, the moving text
    /// and its speed.
    /// </summary>
    public class MMM8x8Configuration
    {
        public MMM8x8Configuration()
        {
            this.MatrixData = new ObservableCollection<LedMatrixData>();
            this.MovingText = string.Empty;
        }

        public ObservableCollection<LedMatrixData> MatrixData { get; set; }

        public Byte TextSpeed { get; set; }

        public string MovingText { get; set; }
    }
}
