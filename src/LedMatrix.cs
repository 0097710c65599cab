namespace MMM8x8
{
    /// <summary>
    /// The editing matrix: 64 LEDs, indexed column*8+row, so that Leds[0] to Leds[7] are the left
    /// column from top to bottom.
    /// </summary>
    public class LedMatrix
    {
        public SingleLed[] Leds { get; private set; }

        /// <summary>
        /// A matrix with every LED off.
        /// </summary>
        public LedMatrix()
        {
            this.Leds = new SingleLed[64];
            for (int i = 0; i < this.Leds.Length; i++)
            {
                this.Leds[i] = new SingleLed();
            }
        }

        /// <summary>
        /// A matrix that shows the LEDs of one frame.
        /// </summary>
        public LedMatrix(LedMatrixData data)
            : this()
        {
            for (int i = 0; i < this.Leds.Length; i++)
            {
                this.Leds[i].IsActive = data.Leds[i];
            }
        }

        /// <summary>
        /// Switches on every LED that is on in data ("Aktive einfügen"); the others stay as they are.
        /// </summary>
        public void CombineMatrix(LedMatrixData data)
        {
            for (int i = 0; i < this.Leds.Length; i++)
            {
                if (data.Leds[i])
                {
                    this.Leds[i].LedActive();
                }
            }
        }

        /// <summary>
        /// Switches off every LED that is on in data ("Aktive entfernen"); the others stay as they are.
        /// </summary>
        public void InverseCombineMatrix(LedMatrixData data)
        {
            for (int i = 0; i < this.Leds.Length; i++)
            {
                if (data.Leds[i])
                {
                    this.Leds[i].LedInActive();
                }
            }
        }
    }
}
