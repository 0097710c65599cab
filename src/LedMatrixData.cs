using System;
using System.ComponentModel;

namespace MMM8x8
{
    /// <summary>
    /// One frame of the sequence: the states of its 64 LEDs (indexed column*8+row, like
    /// LedMatrix.Leds) and its display time. MMM8x8Configuration writes it with XmlSerializer.
    /// </summary>
    public class LedMatrixData : INotifyPropertyChanged
    {
        private int timeSeconds = 0;
        private int timeDecimalPlaces = 1;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A frame with every LED off, shown for 0,1 s.
        /// </summary>
        public LedMatrixData()
        {
            this.Leds = new bool[64];
        }

        /// <summary>
        /// An independent copy of the source's LEDs and time.
        /// </summary>
        public LedMatrixData(LedMatrixData source)
        {
            this.Leds = (bool[])source.Leds.Clone();
            this.timeSeconds = source.TimeSeconds;
            this.timeDecimalPlaces = source.TimeDecimalPlaces;
        }

        public bool[] Leds { get; set; }

        public int TimeSeconds
        {
            get { return this.timeSeconds; }
            set
            {
                this.timeSeconds = value;
                this.OnPropertyChanged("TimeSeconds");
            }
        }

        public int TimeDecimalPlaces
        {
            get { return this.timeDecimalPlaces; }
            set
            {
                this.timeDecimalPlaces = value;
                this.OnPropertyChanged("TimeDecimalPlaces");
            }
        }

        /// <summary>
        /// Stores the LED states of the editing matrix in this frame.
        /// </summary>
        public void SetLeds(LedMatrix matrix)
        {
            for (int i = 0; i < this.Leds.Length; i++)
            {
                this.Leds[i] = matrix.Leds[i].IsActive;
            }
        }

        /// <summary>
        /// The 9 bytes the module shows: byte c is column c with bit r for row r (bit 0 = top row),
        /// byte 8 the display time in tenths of a second.
        /// </summary>
        public Byte[] GetDisplayData()
        {
            Byte[] displaydata = new Byte[9];
            for (int i = 0; i < this.Leds.Length; i++)
            {
                if (this.Leds[i])
                {
                    displaydata[i / 8] |= (byte)(1 << (i % 8));
                }
            }
            displaydata[8] = (byte)(this.TimeSeconds * 10 + this.TimeDecimalPlaces);
            return displaydata;
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
