/*
 * Five public fields grouped as a plain data holder without behaviour.
 */
using Modbus;

namespace Zalsaria.Model
{
    public class ZalsariaParamInfo
    {
        public uint nodel;
        public uint power;
        public bool isRs485;
        public uint dInCount;
        public uint dOutCount;
    }

}
