/*
 * Holds a chip's ID and sizes for data binding. Only Id raises PropertyChanged, and only when its
 * value changes; BankSize and FlashSize updates are not announced.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Utils.Models
{
    public class ChipInfo : INotifyPropertyChanged
    {

        private UInt32 _id;

        public UInt32 Id
        {
            get { return _id; }
            set
            {
                if (_id != value)
                {
                    _id = value;
                    RaisePropertyChanged("Id");
                }
            }
        }
       
        public double BankSize { get; set; } = 8000;
        public double FlashSize { get; set; }
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Called with no argument, CallerMemberName fills in the name of the calling member.
        /// </summary>
        public void RaisePropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
