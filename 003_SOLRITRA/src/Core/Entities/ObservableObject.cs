/*
 * Base for objects that notify listeners when a named property changes.
 */
namespace SOLRITRA.Core.Entities
{
	using System.ComponentModel;

	public class ObservableObject : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public virtual void RaisePropertyChanged(string propertyName)
		{
			// The local copy avoids a race with unsubscription.
			var handler = this.PropertyChanged;
			handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
