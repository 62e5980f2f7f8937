using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ObleMex.Rfid.AsciiProtocol.Extensions;

namespace ObleMex.Rfid.AsciiProtocol.Platforms
{
    /// <summary>
    /// A reader listed by name, reporting changes of its properties.
    /// </summary>
    public abstract class NamedReader : INamedReader, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string DisplayName { get; protected set; }

        public string DisplayInfoLine { get; protected set; }

        /// <summary>
        /// Stores the value and raises PropertyChanged; returns false when it was unchanged.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            { return false; }
            field = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
