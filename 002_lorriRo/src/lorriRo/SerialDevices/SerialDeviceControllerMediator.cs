/*
 * Finds serial devices on USB ports and pairs each port with the controller that can read its
 * data. A background loop calls CheckForUsbDevices about once a second, but a scan only runs once
 * the time in EarliestTimeToCheckPorts has passed. Each scan drops claimed ports that have
 * disappeared and tries the remaining unclaimed, non-blacklisted ports. It opens them with every
 * distinct serial setting the controllers ask for, samples their bytes and gives each port to the
 * first controller whose rule accepts the sample. Controllers waiting in the pending list are told
 * the system is ready once per scan. ReinitializeController sets the check time to zero, which
 * forces an immediate rescan and stops a scan already in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using lorriRo.Application;
using lorriRo.Data;
using lorriRo.Core.IO;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Esectional.Devices.Tests")]

namespace lorriRo.SerialDevices
{
    public class SerialDeviceControllerMediator
    {
        /// <summary>
        /// Points at the most recently constructed mediator.
        /// </summary>
        public static SerialDeviceControllerMediator Instance
        {
            get; private set;
        }

        /// <summary>
        /// Queues the controller, without duplicates, to be notified on the next scan, and sets the
        /// check time to zero so that scan runs at once. The zero time also makes a scan already in
        /// progress close its opened ports and stop.
        /// </summary>
        public void ReinitializeController(ISerialDeviceController controller)
        {
            Lock.Execute(controllers, "Reinitialize controller", () =>
            {
                if (!controllers.Contains(controller))
                {
                    controllers.Add(controller);
                }
                SetEarliestTimeToCheckPorts("Reinitialize Controller", Time.Zero);
            });
        }

        /// <summary>
        /// Notified once, on the first scan that runs, and then cleared.
        /// </summary>
        private ISerialDeviceController firstController;
        /// <summary>
        /// All supplied controllers except the default one; these get the first chance at new
        /// ports.
        /// </summary>
        private IList<ISerialDeviceController> deviceControllers;
        /// <summary>
        /// The controller flagged IsDefaultController; it is offered only the ports the other
        /// controllers did not take.
        /// </summary>
        private ISerialDeviceController ControllerRetargetingMe;

        /// <summary>
        /// Controllers waiting for OnSystemReadyForData; each scan empties this list. The list
        /// itself is the lock object.
        /// </summary>
        private List<ISerialDeviceController> controllers = new List<ISerialDeviceController>();
        public List<ISerialDeviceController> AttachedControllers = new List<ISerialDeviceController>();
        /// <summary>
        /// Scans are skipped until application time reaches this value. A value of zero means
        /// rescan now.
        /// </summary>
        public Time EarliestTimeToCheckPorts = Time.FromMilliseconds(1);

        public SerialDeviceControllerMediator(ISerialDeviceController firstController, IEnumerable<ISerialDeviceController> controllers)
        {
            Instance = this;

            BlackListPorts = new iHashSet<string>();

            ClaimedPorts = new List<string>();

            // The polling thread starts 12 seconds after construction and then runs about every
            // 1000 ms; each pass returns early unless the check time has passed.
            Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(12), () =>
            {
                Log.Info("Creating usb thread");
                usbThread = new ThreadLoop("USB Check", () =>
                {
                    CheckForUsbDevices();
                });
                usbThread.MillisecondDelay = 1000;
                usbThread.Start();
            });

            comPortSamples = new Dictionary<string, SerialPortSample>();

            deviceControllers = controllers.ToList();

            // Only the first default controller is moved out. The break is needed because removing
            // from the list being enumerated would make the next iteration throw.
            foreach (var controller in deviceControllers)
            {
                if (controller.IsDefaultController)
                {
                    ControllerRetargetingMe = controller;
                    deviceControllers.Remove(controller);
                    break;
                }
            }

            this.firstController = firstController;
            this.controllers.AddRange(deviceControllers);
        }

        private void CheckForUsbDevices()
        {
            List<string> unclaimedPorts = null;
            List<string> availablePorts = null;
            bool firstControllerNotified = false;

            if (Time.ApplicationTime < EarliestTimeToCheckPorts)
            {
                return;
            }

            if (AppState.MapEventRouter.IsShuttingDown)
            {
                return;
            }

            // The flag, guarded by tag, lets only one scan run at a time; the finally block clears
            // it.
            bool canStartScan = false;
            Lock.Execute(tag, "USB scan state", () =>
            {
                if (!retargetingControllerRunning)
                {
                    canStartScan = true;
                    retargetingControllerRunning = true;
                }
            });

            if (!canStartScan)
            {
                return;
            }

            try
            {

                UsbPortNames = SmartSerialPort.GetUsableSerialPortNames().ToArray();
                // Claimed ports that no longer appear are released. For example, with COM3 and
                // COM4 claimed and COM4 and COM5 present, COM3 is dropped from the claims and only
                // COM5, if not blacklisted, is available.
                unclaimedPorts = ClaimedPorts.Except(UsbPortNames).ToList();
                ClaimedPorts = ClaimedPorts.Except(unclaimedPorts).ToList();

                availablePorts = UsbPortNames.Except(ClaimedPorts).Except(BlackListPorts).ToList();
                // A port being reopened is added even when claimed or blacklisted, but only while
                // fewer than 37 tries are left, and it is logged only at 35 or 36 tries left.
                if (ReOpenComPortName != null && !availablePorts.Contains(ReOpenComPortName))
                {
                    if (ReOpenComPortTriesLeft < 37)
                    {
                        if (ReOpenComPortTriesLeft > 34)
                        {
                            Log.Info($"Trying to reopen COM port in port recheck {ReOpenComPortName} UsbPorts={UsbPortNames.Length} Unclaimed count={unclaimedPorts.Count} Claimed count={ClaimedPorts.Count} Available count={availablePorts.Count}");
                        }
                        availablePorts.Add(ReOpenComPortName);
                    }
                }

                if( firstController != null )
                {
                    if (ReOpenComPortName != null)
                    {
                        Log.Info($"Reopening new retargeting controller {firstController} on port {ReOpenComPortName}");
                    }
                    firstController.OnSystemReadyForData();
                    firstController = null;
                    firstControllerNotified = true;
                }

                if (availablePorts.Count > 0)
                {
                    HandleNewPorts(availablePorts);
                }

                List<ISerialDeviceController> detachedControllers = null;
                // The pending list is copied and cleared under its lock, so controllers queued
                // during notification wait for the next scan.
                Lock.Execute(controllers, "Detach controllers", () =>
                {
                    if (controllers.Count > 0)
                    {
                        detachedControllers = new List<ISerialDeviceController>(controllers);
                        controllers.Clear();
                    }
                });

                if (detachedControllers != null)
                {
                    foreach (var controller in detachedControllers)
                    {
                        // An AdsbController is skipped when the first controller was notified in
                        // this same scan.
                        if (!(controller is AdsbController && firstControllerNotified))
                        {
                            controller.OnSystemReadyForData();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorLimited($"Exception in mediator {ex}");
            }
            finally
            {
                // only check again in 40 seconds for all unconnected core devices
                if (EarliestTimeToCheckPorts.Milliseconds == 0)
                {
                    SetEarliestTimeToCheckPorts("No unhandled ports found", Time.ApplicationTime);
                }
                else if (ReOpenComPortName != null && ReOpenComPortTriesLeft > 0)
                {
                    Log.Info($"Rechecking {ReOpenComPortName} for port device, tries left {ReOpenComPortTriesLeft}");
                    ReOpenComPortTriesLeft--;
                    if (ReOpenComPortTriesLeft <= 0)
                    {
                        ReOpenComPortName = null;
                    }

                    SetEarliestTimeToCheckPorts("Short delay since reopened port and tries left", Time.ApplicationTime + Time.FromSeconds(2));
                }
                else
                {
                    SetEarliestTimeToCheckPorts("Long delay - nothing found", Time.ApplicationTime + Time.FromSeconds(40));
                }
                retargetingControllerRunning = false;
            }
        }

        /// <summary>
        /// Runs only when the OS major version is 5. A failed install is logged and not thrown.
        /// </summary>
        public static void InstallProlificDriver()
        {
            if (Environment.OSVersion.Version.Major == 5)
            {
                // Only install on Windows XP
                try
                {
                    Platform.Instance.InstallSilent(Constants.AppDir + @"\install\Prolific Driver.msi");
                }
                catch (Exception ex)
                {
                    Log.Exceptions.Log("XP install failed for prolific driver", ex);
                }
            }
        }

        /// <summary>
        /// The same ports list is passed to both passes, and claimed or failed ports are removed
        /// from it, so the default controller only sees what the others left.
        /// </summary>
        private void HandleNewPorts(List<string> availablePorts)
        {
            List<ISerialDeviceController> retargetingControllers = null;

            List<SmartSerialPort> ports = availablePorts.Select(x => new SmartSerialPort(x)).ToList();

            var activeControllers = deviceControllers;

            HandleSystemReady(activeControllers, ports);

            if( ControllerRetargetingMe != null )
            {
                retargetingControllers = new List<ISerialDeviceController>();
                retargetingControllers.Add(ControllerRetargetingMe);

                HandleSystemReady(retargetingControllers, ports);
            }
        }

        /// <summary>
        /// Works through each distinct serial setting in turn. Each still-unclaimed port is opened
        /// with that setting, and then after a 5 second wait its bytes are tested against every
        /// controller's rules. A port that matches is handed over and removed from the list; one
        /// that does not match is closed and tried again under the next setting.
        /// </summary>
        private void HandleSystemReady(IList<ISerialDeviceController> controllers, List<SmartSerialPort> ports)
        {

            Log.Info($"Checking {ports.Count} ports");

            // Rules are reduced to baud, data bits, parity and stop bits and deduplicated, so two
            // controllers that want the same setting cause only one open per port.
            var rules = controllers.SelectMany(x => x.GetRules()).Select(r => new GenericSerialPortRule(r.RequiredBaud, r.RequiredDataBits, r.RequiredParity, r.RequiredStopBits)).Distinct().ToList();

            // Taken once at the start; while a reopen is pending, only rules at ReOpenComPortBaud
            // and only the named port are tried.
            bool retargeting = (ReOpenComPortName != null);


            foreach (var rule in rules.ToList())
            {
                if ((retargeting == false) || (rule.RequiredBaud == ReOpenComPortBaud))
                {
                    if (ports.Count > 0)
                    {
                        foreach (var port in new List<SmartSerialPort>(ports))
                        {
                            if( !retargeting )
                            {
                                // A zero check time means a rescan was requested mid-scan, so
                                // every port opened so far is closed and the scan ends.
                                if (EarliestTimeToCheckPorts.Milliseconds == 0)
                                {
                                    Log.Warn($"Port selected was rechecked, so we are aborting this retargeting process since it closed. {ReOpenComPortName}");
                                    foreach (var openedPort in ports.Where(p => p.IsOpen).ToList())
                                    {
                                        openedPort.Close();
                                    }
                                    return;
                                }
                            }

                            if (retargeting == false || ReOpenComPortName == port.PortName)
                            {
                                try
                                {
                                    if( ReOpenComPortName == port.PortName )
                                        Log.Info($"Reopening retargeted port {port.PortName} with {ReOpenComPortBaud}bps");

                                    port.Open(rule.RequiredBaud, rule.RequiredParity, rule.RequiredDataBits, rule.RequiredStopBits);
                                    if (port.IsOpen)
                                    {
                                        // A successful open ends the pending reopen.
                                        ReOpenComPortName = null;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Exceptions.Log("Port failed to open in mediator", ex);
                                    // A port that throws on open is blacklisted, so later scans
                                    // skip it until it is reopened by name.
                                    BlackListPorts.Add(port.PortName);
                                    ports.Remove(port);
                                }
                            }
                        }
                    }

                    if (ports.Count > 0)
                    {
                        // Blocks the scan thread so the opened ports can collect incoming bytes
                        // before sampling.
                        Thread.Sleep(5 * 1000);
                        foreach (var port in new List<SmartSerialPort>(ports))
                        {
                            if (port.IsOpen == false)
                                continue;

                            var bytesHaveBeenHandled = false;
                            try
                            {
                                var sample = GetSerialPortSample(port);
                                foreach (var controller in controllers)
                                {
                                    foreach (var portRule in controller.GetRules())
                                    {
                                        if (portRule.CanHandle(sample))
                                        {
                                            bytesHaveBeenHandled = true;
                                            OnPortHandled(port, controller);
                                            // Removing the port stops later settings and the
                                            // default controller pass from trying it again.
                                            ports.Remove(port);
                                            break;
                                        }
                                    }
                                    if (bytesHaveBeenHandled)
                                    {
                                        break;
                                    }
                                }
                                if (bytesHaveBeenHandled == false)
                                {
                                    port.Close();
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Exceptions.Log("Port failed to open correctly at all protocols", ex);
                                // A port that throws while sampling or handing over is blacklisted
                                // and dropped from this scan.
                                ports.Remove(port);
                                BlackListPorts.Add(port.PortName);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records the claim so later scans leave the port alone, adds the controller to
        /// AttachedControllers at most once, then gives it the port. A null port is logged and
        /// ignored.
        /// </summary>
        public void OnPortHandled(ISmartSerialPort port, ISerialDeviceController controller)
        {
            if (port == null)
            {
                Log.ErrorLimited($"Found null port for {controller} this shouldn't happen!");
                return;
            }
            Log.Info($"Linked {port.PortName} at {port.BaudRate}bps with {controller}");
            ClaimedPorts.Add(port.PortName);
            if (AttachedControllers.Contains(controller) == false)
            {
                AttachedControllers.Add(controller);
            }
            controller.HandlePort(port);
        }

        private SerialPortSample GetSerialPortSample(ISmartSerialPort port)
        {
            // Bytes build up per port name across calls, so a port tested under several settings
            // is judged on everything read so far, not just the latest read.
            var bytes = comPortSamples.ContainsKey(port.PortName) ? comPortSamples[port.PortName].Concat(port.ReadExistingBytes()) : port.ReadExistingBytes();
            var sample = new SerialPortSample(bytes, port);
            comPortSamples[port.PortName] = sample;

            return sample;
        }

        #region Public

        public IList<string> ClaimedPorts;
        public string[] UsbPortNames;
        private ThreadLoop usbThread;
        private object tag = new object();

        /// <summary>
        /// Changes the claim list only if the port name is in it; unknown names are ignored.
        /// </summary>
        public void PortReleased(string portName, ISerialDeviceController controller)
        {
            Lock.Execute(tag, "Port released", () =>
            {
                if (ClaimedPorts.Contains(portName))
                {
                    Log.Warn($"Port attempted release that wasn't claimed {portName} - {controller}");
                    ClaimedPorts.Remove(portName);
                }
            });
        }

        private Dictionary<string, SerialPortSample> comPortSamples;

        /// <summary>
        /// Ports that failed to open or sample; they are excluded from the available set on every
        /// scan.
        /// </summary>
        public iHashSet<string> BlackListPorts;
        

        private bool retargetingControllerRunning = false;
        public string ReOpenComPortName = null;
        public int ReOpenComPortBaud = 0;
        /// <summary>
        /// Counts the 2 second rechecks left for ReOpenComPortName; the name is cleared when this
        /// reaches zero.
        /// </summary>
        public int ReOpenComPortTriesLeft = 0;

        #endregion


        #region Public

        /// <summary>
        /// Time.Zero asks for an immediate scan and also stops a scan in progress; any later time
        /// postpones polling until then.
        /// </summary>
        public void SetEarliestTimeToCheckPorts(string reason, Time time)
        {
            Log.Info($"Set earliest time to check ports to {time} because {reason}");
            EarliestTimeToCheckPorts = time;
        }
        #endregion
    }
}
