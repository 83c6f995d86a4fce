/*
 * Runs a loopback TCP server that reports attached DirectInput game controllers and streams the
 * state of one chosen controller. Main calls Initialize before StartListening, because
 * StartListening reads the listener that Initialize creates. Each line from a client is stripped
 * of control characters and matched by substring. getDevices replies with the device names,
 * connectDevices|name acquires the matching controller and starts a background send loop, and
 * CloseDevices stops that loop. The static joystick and keepRunning fields are shared by the read
 * loop and the send loop, which polls about every 200 ms and writes one pipe-separated line per
 * poll.
 */
using SharpDX.DirectInput;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

class Program
{
    private static Joystick joystick;

    private static TcpListener _listener;

    /// <summary>
    /// Unacquire and Dispose sit in separate try blocks, so a failure in the first does not stop
    /// disposal. When disposing is false, only the finalizer suppression runs.
    /// </summary>
    public void Dispose(bool disposing)
    {
        try
        {
            if (disposing && joystick != null && joystick.Properties != null)
            {
                joystick.Unacquire();
            }
        }
        catch
        {
        }

        try
        {
            if (disposing)
            {
                joystick?.Dispose();
            }
        }
        catch
        {
        }

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Disposes the previous joystick and replaces the static one. It stays null when no name
    /// matches.
    /// </summary>
    public static bool AcquireJoystick(string name)
    {
        // Disposing first means that a second connectDevices never leaves two device objects
        // alive.
        joystick?.Dispose();
        joystick = getJoyStickByNameInternal(name);
        if (joystick == null)
        {
            return false;
        }
        else
        {
            // Acquire must come before Poll and GetCurrentState, which the send loop calls on this
            // same object.
            joystick.Acquire();
            joystick.Poll();
            return true;
        }
    }

    public int getNumberPOV()
    {
        // There is no null guard here, so a joystick must have been acquired before this is
        // called.
        return joystick.Capabilities.PovCount;
    }

    public bool IsJoystickValid()
    {
        return joystick != null && !joystick.IsDisposed;
    }

    public static void UnAcquireJoyStick()
    {
        if (joystick == null)
        {
            return;
        }
        // The device is only unacquired here; the object stays in place until the next
        // AcquireJoystick disposes and replaces it.
        joystick.Unacquire();
    }

    public int getNumButtons()
    {
        if (joystick == null)
        {
            return 0;
        }
        return joystick.Capabilities.ButtonCount;
    }
    /// <summary>
    /// A single DirectInput instance, created when the type initializes, serves both enumeration
    /// and joystick construction.
    /// </summary>
    static DirectInput directInput = new DirectInput();

    public static List<string> getDeviceName()
    {
        // Lists the instance names of attached game controllers only. Two identical devices can
        // yield the same name twice.
        return (from device in directInput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly)
                select device.InstanceName).ToList();
    }

    internal static IList<DeviceInstance> getDevices()
    {
        return directInput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly);
    }

    internal static Joystick getJoyStickByNameInternal(string name)
    {
        foreach (DeviceInstance current in getDevices())
        {
            // Matching uses the product name with control characters removed, while the getDevices
            // reply lists instance names. The first match wins, so of two identical controllers
            // only the first one enumerated is opened.
            if (RemoveUnprintableCharacters(current.ProductName) == name)
            {
                return new Joystick(directInput, current.InstanceGuid);
            }
        }
        return null;
    }

    public static string RemoveUnprintableCharacters(string input)
    {
        StringBuilder sb = new StringBuilder();
        // Drops every char for which char.IsControl is true; for example, "ab\r" becomes "ab", so
        // names and requests can compare equal despite trailing control characters.
        foreach (char c in input)
        {
            if (!char.IsControl(c))
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// This is the stop flag. The request loop sets it on connectDevices and clears it on
    /// CloseDevices or when the client leaves, and the send loop checks it before each pass.
    /// </summary>
    private static bool keepRunning = false;

    public static void Initialize(string ipAddress, int port)
    {

        // IPAddress.Parse throws on a malformed address and Start throws if the port is taken, in
        // both cases before anything is printed.
        _listener = new TcpListener(System.Net.IPAddress.Parse(ipAddress), port);
        _listener.Start();
        Console.WriteLine($"Server started on {ipAddress}:{port}");
        Console.WriteLine("deviceName: "+String.Join(',', getDeviceName()));
    }

    public static async Task StartListening()
    {
        while (true)
        {
            var client = await _listener.AcceptTcpClientAsync();
            // One client is served at a time; the next accept waits until this client closes the
            // stream and ReadLineAsync returns null, or resets the connection.
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream))
            // Synchronized, as the send loop writes to it beside the read loop.
            using (var writer = TextWriter.Synchronized(new StreamWriter(stream)))
            {
                string request;
                Task sending = null;
                try
                {
                    // ReadLineAsync splits on \n, \r or \r\n and returns null at end of stream,
                    // which ends this loop.
                    while ((request = await reader.ReadLineAsync()) != null)
                    {
                        request = RemoveUnprintableCharacters(request);
                        Console.WriteLine("receive " + request);
                        // The checks are independent ifs on substrings, so a line containing
                        // several keywords runs every matching branch, in this order.
                        if (request.Contains("getDevices"))
                        {
                            List<string> deviceName = getDeviceName();
                            await writer.WriteLineAsync("getDevices|" + String.Join(',', deviceName));
                            await writer.FlushAsync(); // 刷新写入器，确保发送消息被立即发送
                        }
                        if (request.Contains("connectDevices"))
                        {
                            // Only the prefix text is removed; for example, "connectDevices|Pad X"
                            // gives "Pad X". Without the prefix, the whole line is used as the
                            // name.
                            String name = request.Replace("connectDevices|", "");
                            Console.WriteLine("name "+ name);
                            if(!AcquireJoystick(name)){
                                Console.WriteLine("Error|" + name + "不存在该设备");
                                await writer.WriteLineAsync("Error|" + name + "不存在该设备");
                                await writer.FlushAsync(); // 刷新写入器，确保发送消息被立即发送
                            }
                            else
                            {
                                keepRunning = true;
                                // Not awaited, so the read loop keeps serving requests while state is
                                // sent; this lets a later CloseDevices clear keepRunning and end the
                                // send loop. Any exception the loop throws stays inside the unobserved
                                // task. A loop that still runs polls the new joystick, so no second
                                // one starts.
                                if (sending == null || sending.IsCompleted)
                                {
                                    sending = SendJoyStickState(writer);
                                }
                            }
                        }
                        if (request.Contains("CloseDevices"))
                        {
                            // The send loop sees this flag only at its next check, so one more
                            // state line may be attempted after this.
                            keepRunning = false;
                            UnAcquireJoyStick();
                            await writer.WriteLineAsync("success!");
                            await writer.FlushAsync(); // 刷新写入器，确保发送消息被立即发送
                        }
                    }
                }
                catch (IOException)
                {
                    // The client reset the connection.
                }
                // The client is gone, with or without CloseDevices: the send loop stops and the
                // device is released.
                keepRunning = false;
                UnAcquireJoyStick();
            }
        }
    }
    private static async Task SendJoyStickState(TextWriter writer)
    {
        // 连续发送游戏手柄状态
        while (keepRunning)
        {
            Console.WriteLine("发送通道数据");
            // This delay sets a pace of about five lines a second; poll and write time add to the
            // actual period.
            await Task.Delay(200);
            joystick.Poll();
            var joystickState = joystick.GetCurrentState();
            var message = $"sendJoyStick" +
            $"|x:{joystickState.X}" +
            $"|y:{joystickState.Y}" +
            $"|z:{joystickState.Z}" +
            $"|rx:{joystickState.RotationX}" +
            $"|ry:{joystickState.RotationY}" +
            $"|rz:{joystickState.RotationZ}" +
            $"|ax:{joystickState.AccelerationX}" +
            $"|ay:{joystickState.AccelerationY}" +
            $"|az:{joystickState.AccelerationZ}" +
            $"|vx:{joystickState.VelocityX}" +
            $"|vy:{joystickState.VelocityY}" +
            $"|vz:{joystickState.VelocityZ}";
            int index = 0;
            // Slider values are numbered from slider0 in the order the state holds them.
            foreach (int slider in joystickState.Sliders)
            {
                message += $"|slider{index}:{slider}";
                index++;
            }
            await writer.WriteLineAsync(message);
            await writer.FlushAsync(); // 刷新写入器，确保发送消息被立即发送
        }
    }


    static void Main(string[] args)
    {
        Initialize("127.0.0.1", 8181);
        // Wait blocks the main thread on the accept loop, which has no normal exit, so the process
        // runs until it is stopped or an exception escapes.
        StartListening().Wait();
    }
}
