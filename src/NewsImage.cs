/*
 * Represents one news carousel entry with an image, an index and a selection flag, and raises
 * PropertyChanged for IsSelected and Source so bound views refresh. MainWindow also reads
 * IsSelected to drop selections that were replaced during its fade delay.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace BasePatcher
{
    public class NewsImage : INotifyPropertyChanged
    {
        private bool _IsSelected;

        public bool IsSelected
        {
            get
            {
                return _IsSelected;
            }
            set
            {
                // Notifies on every set, even when the value is unchanged; Index raises no
                // notification at all.
                _IsSelected = value;

                OnPropertyChanged();
            }
        }

        public int Index { get; set; }

        private ImageSource _Source;

        public ImageSource Source
        {
            get
            {
                return _Source;
            }
            set
            {
                _Source = value;

                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged([CallerMemberName] string propertyName = "")
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
