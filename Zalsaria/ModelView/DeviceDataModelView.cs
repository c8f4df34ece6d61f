/*
 * Empty view-model that derives from Notifier and adds no state of its own.
 */
using Zalsaria.Model;


namespace Zalsaria.ModelView
{
    class DeviceDataModelView: Notifier
    {
        public DeviceDataModelView() { }
    }
}
