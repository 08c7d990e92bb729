using System;
using System.ComponentModel;
using System.Linq.Expressions;
using Com.JalreNix.Util.CommonClientCode.Model;

namespace Com.JalreNix.UI.ISEAddOn.ViewModel
{
    /// <summary>
    /// Base of the add-on's view models: raises PropertyChanged by name or by a property
    /// expression such as () => this.State, so renamed properties fail at compile time.
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises on the calling thread; the name may also be a composed one such as "View42".
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            RaisePropertyChanged(ExtractPropertyName(propertyExpression));
        }

        protected string ExtractPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            return PropertySupport.ExtractPropertyName(propertyExpression);
        }
    }
}
