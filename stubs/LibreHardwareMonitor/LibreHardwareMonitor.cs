/*
 * Stand-in for LibreHardwareMonitorLib, the hardware monitor library that MainWindow uses. No
 * registry here serves it, and it reads devices through a driver. This stand-in reads no hardware:
 * each Update takes its sensors' readings from sensors.txt beside the program, one a line as
 * HardwareType/SensorType/Name=value (for example Cpu/Temperature/CPU Package=54.8, invariant
 * culture). A sensor with no line reads null, as a missing sensor does. On Windows the real
 * package replaces this project.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Motherboard, SuperIO, Cpu, GpuNvidia, GpuAmd, GpuIntel }

    public enum SensorType { Clock, Temperature, Load, Fan, Power }

    public interface IParameter { }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
        float? Max { get; }
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
        void Accept(IVisitor visitor);
    }

    public interface IComputer
    {
        IList<IHardware> Hardware { get; }
        void Accept(IVisitor visitor);
        void Traverse(IVisitor visitor);
    }

    /// <summary>
    /// Setting a group true adds its node, so the nodes stand in the order they were enabled.
    /// </summary>
    public class Computer : IComputer
    {
        private readonly List<IHardware> hardware = new List<IHardware>();
        private bool cpu, gpu, motherboard;

        public IList<IHardware> Hardware { get { return hardware; } }

        public bool IsCpuEnabled
        {
            get { return cpu; }
            set { cpu = Enable(cpu, value, new StandInHardware(HardwareType.Cpu, new StandInHardware[0],
                new StandInSensor("CPU Package", SensorType.Temperature), new StandInSensor("CPU Total", SensorType.Load),
                new StandInSensor("Core #1", SensorType.Clock), new StandInSensor("Package", SensorType.Power))); }
        }

        public bool IsGpuEnabled
        {
            get { return gpu; }
            set { gpu = Enable(gpu, value, new StandInHardware(HardwareType.GpuNvidia, new StandInHardware[0],
                new StandInSensor("GPU Core", SensorType.Temperature))); }
        }

        public bool IsMotherboardEnabled
        {
            get { return motherboard; }
            set { motherboard = Enable(motherboard, value, new StandInHardware(HardwareType.Motherboard,
                new[] { new StandInHardware(HardwareType.SuperIO, new StandInHardware[0], new StandInSensor("Fan #1", SensorType.Fan)) })); }
        }

        /// <summary>
        /// Unlike the library, which adds a group only once the computer is open and removes it
        /// when the flag is set false, this stub adds the node at once and never removes it.
        /// </summary>
        private bool Enable(bool enabled, bool enable, IHardware node)
        {
            if (enable && !enabled)
                hardware.Add(node);
            return enable;
        }

        /// <summary>Nothing to open: the readings come from sensors.txt.</summary>
        public void Open() { }

        public void Close()
        {
            hardware.Clear();
        }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitComputer(this);
        }

        public void Traverse(IVisitor visitor)
        {
            foreach (IHardware node in hardware)
                node.Accept(visitor);
        }
    }

    internal class StandInHardware : IHardware
    {
        private readonly StandInSensor[] sensors;

        public StandInHardware(HardwareType hardwareType, IHardware[] subHardware, params StandInSensor[] sensors)
        {
            HardwareType = hardwareType;
            SubHardware = subHardware;
            this.sensors = sensors;
        }

        public HardwareType HardwareType { get; private set; }
        public ISensor[] Sensors { get { return sensors; } }
        public IHardware[] SubHardware { get; private set; }

        public void Update()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sensors.txt");
            string[] lines = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
            foreach (StandInSensor sensor in sensors)
            {
                string prefix = HardwareType + "/" + sensor.SensorType + "/" + sensor.Name + "=";
                sensor.Value = null;
                foreach (string line in lines)
                {
                    float value;
                    if (line.StartsWith(prefix) && float.TryParse(line.Substring(prefix.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                        sensor.Value = value;
                }
                if (sensor.Max == null || sensor.Value > sensor.Max)
                    sensor.Max = sensor.Value;
            }
        }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitHardware(this);
        }
    }

    internal class StandInSensor : ISensor
    {
        public StandInSensor(string name, SensorType sensorType)
        {
            Name = name;
            SensorType = sensorType;
        }

        public string Name { get; private set; }
        public SensorType SensorType { get; private set; }
        public float? Value { get; set; }
        public float? Max { get; set; }
    }
}
