using System.ComponentModel;

namespace MMM8x8
{
    /// <summary>
    /// One LED of the 8x8 matrix. The LED style's DataTrigger binds IsActive, so every change is
    /// notified.
    /// </summary>
    public class SingleLed : INotifyPropertyChanged
    {
        private bool isActive = false;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsActive
        {
            get { return this.isActive; }
            set
            {
                // Setting the current value again raises no event.
                if (this.isActive != value)
                {
                    this.isActive = value;
                    // Null until a binding or handler subscribes.
                    if (this.PropertyChanged != null)
                    {
                        // The name must match the property name, or the bound trigger is not
                        // updated.
                        this.PropertyChanged(this, new PropertyChangedEventArgs("IsActive"));
                    }
                }
            }
        }

        public void LedActive()
        {
            this.IsActive = true;
        }

        public void LedInActive()
        {
            this.IsActive = false;
        }

        public void LedToggle()
        {
            // Goes through the setter, so a toggle always notifies.
            this.IsActive = !this.IsActive;
        }
    }
}
