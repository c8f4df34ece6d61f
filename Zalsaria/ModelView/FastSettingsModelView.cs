/*
 * Holds five ModelSetting objects, exposed as U1n, U2n, I1n, I2n and ModeView, that views bind to
 * through the IFastSettingsModelView interface. Assigning any of them raises a change notification
 * under that property's name.
 */
using Zalsaria.Command;
using Zalsaria.Dialogs;
using Zalsaria.Model;
using Modbus.ModbusClient;
using System.Numerics;
using System.Windows;
using System.Windows.Input;
using Transport;
using static Zalsaria.ModelView.ZalsariaModelView;
using ICommand = System.Windows.Input.ICommand;

namespace Zalsaria.ModelView
{
    public class FastSettingsModelView : BaseModelView, IFastSettingsModelView
    {
        private ModelSetting U1n_;
        private ModelSetting U2n_;
        private ModelSetting I1n_;
        private ModelSetting I2n_;
        private ModelSetting Modeview_;

        /// <summary>
        /// Each setting is created with its own first argument (16, 17, 19, 20, 22), an empty
        /// string and a zero uint. Only the first argument differs between the five.
        /// </summary>
        public FastSettingsModelView()
        {
            U1n_ = new ModelSetting(16,"", (uint)0);
            U2n_ = new ModelSetting(17,"", (uint)0);
            I1n_ = new ModelSetting(19, "", (uint)0);
            I2n_ = new ModelSetting(20,"", (uint)0);
            Modeview_ = new ModelSetting(22, "", (uint)0);
        }
        public ModelSetting U1n
        {
            get => U1n_;
            set
            {
                U1n_ = value;
                NotifyPropertyChanged(nameof(U1n));
            }
        }

        public ModelSetting U2n
        {
            get => U2n_;
            set
            {
                U2n_ = value;
                NotifyPropertyChanged(nameof(U2n));
            }
        }

        public ModelSetting I1n
        {
            get => I1n_;
            set
            {
                I1n_ = value;
                NotifyPropertyChanged(nameof(I1n));
            }
        }

        public ModelSetting I2n
        {
            get => I2n_;
            set
            {
                I2n_ = value;
                NotifyPropertyChanged(nameof(I2n));
            }
        }
        /// <summary>
        /// The backing field is Modeview_, whose casing differs from the property, but the
        /// notification uses the property name ModeView.
        /// </summary>
        public ModelSetting ModeView
        {
            get => Modeview_;
            set
            {
                Modeview_ = value;
                NotifyPropertyChanged(nameof(ModeView));
            }
        }
    }
}
