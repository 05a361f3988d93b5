using LibreHardwareMonitor.Hardware;

namespace FanCondrol
{
    /// <summary>
    /// guiUpdate hands this to myComputer.Accept once a second, so that every hardware node and
    /// its sub-hardware, such as the motherboard's fan controller, refresh their sensors.
    /// </summary>
    public class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer)
        {
            computer.Traverse(this);
        }

        public void VisitHardware(IHardware hardware)
        {
            hardware.Update();
            foreach (IHardware subHardware in hardware.SubHardware)
                subHardware.Accept(this);
        }

        public void VisitSensor(ISensor sensor) { }

        public void VisitParameter(IParameter parameter) { }
    }
}
