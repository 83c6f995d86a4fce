// Stand-in for SharpDX.DirectInput and the game controllers attached to the machine, which need
// Windows' DirectInput and a real device. The attached controllers are the lines of the file that
// the environment variable DIRECTINPUT_DEVICES names (its format is in README.md); the file is read
// afresh by each GetDevices and each Poll.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SharpDX.DirectInput
{
    public enum DeviceClass
    {
        GameControl
    }

    public enum DeviceEnumerationFlags
    {
        AttachedOnly
    }

    public class DirectInput
    {
        public IList<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags flags)
        {
            string path = Environment.GetEnvironmentVariable("DIRECTINPUT_DEVICES");
            if (path == null || !File.Exists(path))
            {
                return new List<DeviceInstance>();
            }
            return File.ReadAllLines(path)
                .Select((line, index) => (line, index))
                .Where(entry => entry.line.Trim() != "")
                .Select(entry => new DeviceInstance(entry.line.Split('|'), entry.index))
                .ToList();
        }
    }

    public class DeviceInstance
    {
        internal DeviceInstance(string[] fields, int line)
        {
            InstanceName = fields[0];
            ProductName = fields[1];
            // The Guid is the controller's line number in the device file.
            InstanceGuid = new Guid(line, 0, 0, new byte[8]);
            Capabilities = new Capabilities { ButtonCount = int.Parse(fields[2]), PovCount = int.Parse(fields[3]) };
            State = new JoystickState(Numbers(fields[4]), Numbers(fields[5]));
        }

        public string InstanceName { get; }
        public string ProductName { get; }
        public Guid InstanceGuid { get; }
        internal Capabilities Capabilities { get; }
        internal JoystickState State { get; }

        private static int[] Numbers(string field)
        {
            return field.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
        }
    }

    public class Capabilities
    {
        public int ButtonCount { get; internal set; }
        public int PovCount { get; internal set; }
    }

    public class JoystickState
    {
        private readonly int[] axes;

        internal JoystickState(int[] axes, int[] sliders)
        {
            this.axes = axes;
            Sliders = sliders;
        }

        public int X => axes[0];
        public int Y => axes[1];
        public int Z => axes[2];
        public int RotationX => axes[3];
        public int RotationY => axes[4];
        public int RotationZ => axes[5];
        public int AccelerationX => axes[6];
        public int AccelerationY => axes[7];
        public int AccelerationZ => axes[8];
        public int VelocityX => axes[9];
        public int VelocityY => axes[10];
        public int VelocityZ => axes[11];
        public int[] Sliders { get; }
    }

    public class Joystick : IDisposable
    {
        private readonly DirectInput directInput;
        private readonly Guid instanceGuid;
        private bool acquired;
        private JoystickState state;

        public Joystick(DirectInput directInput, Guid instanceGuid)
        {
            this.directInput = directInput;
            this.instanceGuid = instanceGuid;
            Capabilities = Read().Capabilities;
        }

        public Capabilities Capabilities { get; }
        public object Properties { get; } = new object();
        public bool IsDisposed { get; private set; }

        public void Acquire()
        {
            acquired = true;
        }

        public void Unacquire()
        {
            acquired = false;
        }

        public void Poll()
        {
            if (!acquired)
            {
                throw new InvalidOperationException("The device is not acquired.");
            }
            state = Read().State;
        }

        /// <summary>
        /// The state that the last Poll read.
        /// </summary>
        public JoystickState GetCurrentState()
        {
            return state;
        }

        public void Dispose()
        {
            acquired = false;
            IsDisposed = true;
        }

        // Throws when the controller's line is gone, as DirectInput does for a device that is unplugged.
        private DeviceInstance Read()
        {
            return directInput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly)
                .First(device => device.InstanceGuid == instanceGuid);
        }
    }
}
