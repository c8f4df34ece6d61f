/*
 * Exposes one ModelSetting for binding and notifies listeners only when the whole object is
 * replaced.
 */
namespace Zalsaria.ModelView
{
    public class ZalsariaFastSettingsModelView : BaseModelView, IFastSettingsModelView
    {
        private Model.ModelSetting Modeview_;

        public ZalsariaFastSettingsModelView()
        {
            Modeview_ = new Model.ModelSetting(45, "", 0u);
        }

        public Model.ModelSetting ModeView
        {
            get => Modeview_;
            set
            {
                Modeview_ = value;
                // Raised after the assignment, so listeners that read ModeView get the new object.
                NotifyPropertyChanged(nameof(ModeView));
            }
        }
    }
}
