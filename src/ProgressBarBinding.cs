using System.ComponentModel;

namespace FanCondrol
{
    /// <summary>
    /// The window resource "sni". MainWindow sets BarBindingVal to the CPU load as a fraction from
    /// 0 to 1, and a binding to it hears of each change through PropertyChanged.
    /// </summary>
    public class ProgressBarBinding : INotifyPropertyChanged
    {
        private float barBindingVal;

        public event PropertyChangedEventHandler PropertyChanged;

        public float BarBindingVal
        {
            get { return barBindingVal; }
            set
            {
                barBindingVal = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BarBindingVal)));
            }
        }
    }
}
