/*
 * Wraps an Interpretation result for display, giving its message text and a localised label for
 * the test stage. Both properties are worked out from the model and the injected providers on
 * every read, with nothing cached.
 */
using LorveTor.Wpf.Mvvm;
using LorveTor.Business.Spirometry.Interpretations;
using LorveTor.Common;

namespace SpiroConnectPcSoftware.ViewModels.Examinations
{
    /// <summary>
    /// Provides an interpretation display model.
    /// </summary>
    public class InterpretationViewModel : GenericViewModel<Interpretation>
    {
        private readonly IResourceProvider resourceProvider;
        private readonly InterpretationStringProvider interpretationStringProvider;

        public InterpretationViewModel(IResourceProvider resourceProvider, InterpretationStringProvider interpretationStringProvider, Interpretation model)
            : base(model)
        {
            this.resourceProvider = resourceProvider;
            this.interpretationStringProvider = interpretationStringProvider; 
        }

        /// <summary>
        /// Gets the Interpretation result message from the associated model using the associated override handler
        /// </summary>
        public string Message
        {
            get 
            {
                // The wording comes from the string provider keyed on the model's Value, not from
                // resource lookups.
                return interpretationStringProvider.GetInterpretation(Model.Value); 
            }
        }


        public string StageText
        {
            get
            {
                string text = "";
                // Stage 0 gets the localised Base label; any other stage gets the localised PostBd
                // label and its number, so stage 2 yields that label followed by " 2: ".
                if (Model.Stage == 0)
                    text = resourceProvider.GetString("Base") + ": ";
                else
                    text = resourceProvider.GetString("PostBd") + " " + Model.Stage + ": ";
                return text;
            }
        }
    }
}
