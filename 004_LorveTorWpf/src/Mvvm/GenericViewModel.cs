namespace LorveTor.Wpf.Mvvm
{
    /// <summary>
    /// A view model over one model object.
    /// </summary>
    /// <typeparam name="T">The type of the model.</typeparam>
    public class GenericViewModel<T> : ViewModelBase
    {
        /// <summary>
        /// The model.
        /// </summary>
        protected T _model;

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericViewModel{T}"/> class.
        /// </summary>
        /// <param name="model">The model.</param>
        public GenericViewModel(T model)
        {
            _model = model;
        }

        /// <summary>
        /// Gets or sets the model. Replacing it raises a change of "Model".
        /// </summary>
        public T Model
        {
            get { return _model; }
            set
            {
                _model = value;
                NotifyPropertyChanged("Model");
            }
        }
    }
}
