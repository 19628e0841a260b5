/*
 * Gathers camera helpers: a factory for the Emgu-based capture device, SHA-256 image hashing and
 * comparison, and listing of video input device names through COM. The factory reads frame height
 * and width with defaults of 360 and 640 and falls back to MockCamera if construction throws.
 * EmguCapture.Start uses GetWebCameras to decide whether any camera is present and which name to
 * log; the list is empty when enumeration finds nothing or fails at once.
 */
using ConfigurationService;
using Emgu.CV;
using Emgu.CV.CvEnum;
using NLog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.ServiceModel.Dispatcher;
using System.Timers;

namespace DeviceService.Devices
{
    public static class Camera
    {
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        private const string serviceName = "Camera";

		/// <summary>
		/// Class ID activated in GetWebCameras to obtain the ICreateDevEnum enumerator.
		/// </summary>
		internal static readonly Guid SystemDeviceEnum = new Guid("{62BE5D10-60EB-11D0-BD3B-00A0C911CE86}");

		internal static readonly Guid VideoInputDevice = new Guid("{860BB310-5D01-11D0-BD3B-00A0C911CE86}");

		/// <summary>
		/// Declared with PreserveSig, so HRESULTs come back as int return values instead of being
		/// thrown as exceptions.
		/// </summary>
		[ComImport]
        [Guid("29840822-5B84-11D0-BD3B-00A0C911CE86")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface ICreateDevEnum {
            [PreserveSig]
            int CreateClassEnumerator([In] ref Guid type, out IEnumMoniker enumMoniker, [In] int flags);
        }


        /// <summary>
        /// Used only through Read, to fetch each device's FriendlyName.
        /// </summary>
        [ComImport]
        [Guid("55272A00-42CB-11CE-8135-00AA004BB851")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IPropertyBag {
            [PreserveSig]
            int Read([In, MarshalAs(UnmanagedType.LPWStr)] string propertyName, [In, Out, MarshalAs(UnmanagedType.Struct)] ref object pVar, [In] IntPtr pErrorLog);
            [PreserveSig]
            int Write([In, MarshalAs(UnmanagedType.LPWStr)] string propertyName, [In, MarshalAs(UnmanagedType.Struct)] ref object pVar);
        }

        public static iCamera Factory(iConfigurationService configurationService, iDeviceService deviceService)
        {
            iCamera device = null;
            var defaultHeight = 360;
            var defaultWidth = 640;

            var height = configurationService.GetValue(SettingNames.DEVICES_CAMERAHEIGHT, defaultHeight);
            var width = configurationService.GetValue(SettingNames.DEVICES_CAMERAWIDTH, defaultWidth);
            logger.Info($"{serviceName} loading config HxW {height}x{width}, selecting device");

            try
            {
                // Width is passed before height, the reverse of the order they are read above.
                device = new EmguCapture(width, height);
            }
            catch (Exception ex)
            {
                device = new Devices.MockCamera();
                logger.Error(ex, deviceService.CreateDeviceServiceAlert(nameof(IDevicesDeviceAlerts.DeviceAlert), $"{serviceName} Failure - Failed to initialize"));
            }

            return device;
        }

        /// <summary>
        /// Converts the image to a byte array with ImageConverter and returns the 32-byte SHA-256
        /// digest of those bytes.
        /// </summary>
        public static byte[] ShaHash(this Image image)
        {
            var bytes = (byte[])new ImageConverter().ConvertTo(image, typeof(byte[]));

            SHA256Managed sha = new SHA256Managed();
            return sha.ComputeHash(bytes);
        }

        /// <summary>
        /// Returns false on any size difference before hashing; same-sized images are equal only
        /// when the digests of their converted bytes match.
        /// </summary>
        public static bool AreEqual(Image imageA, Image imageB)
        {
            if (imageA.Width != imageB.Width)
            {
                return false;
            }

            if (imageA.Height != imageB.Height)
            {
                return false;
            }

            var hashA = ShaHash(imageA);
            var hashB = ShaHash(imageB);
            // Both digests are 32 bytes, so indexing hashB by hashA's positions stays in range;
            // Any stops at the first mismatch.
            return !hashA.Where((nextByte, index) => nextByte != hashB[index]).Any();
        }

        public static List<string> GetWebCameras()
        {
            List<string> webcams = new List<string>();

            object source = null;
            IEnumMoniker monikerEnum = null;
            // Next is asked for one moniker at a time, so only element 0 is ever filled.
            IMoniker[] monikers = new IMoniker[100];

            try
            {
                ICreateDevEnum deviceEnum = (ICreateDevEnum)Activator.CreateInstance(Type.GetTypeFromCLSID(SystemDeviceEnum));
                Guid propertyBagId;
                Guid category = VideoInputDevice;
                // The returned HRESULT is not checked; if no enumerator is produced, monikerEnum
                // stays null and the list comes back empty.
                deviceEnum.CreateClassEnumerator(ref category, out monikerEnum, 0);
                Marshal.ReleaseComObject(deviceEnum);
                IPropertyBag propertyBag;
                propertyBagId = typeof(IPropertyBag).GUID;
                if (monikerEnum != null)
                {
                    // Next returns 0 while it fetched a moniker; any other result, including the
                    // end of the list, stops the loop.
                    while (monikerEnum.Next(1, monikers, IntPtr.Zero) == 0)
                    {
                        // Binds the moniker to its property bag, from which FriendlyName is read;
                        // the bag and the moniker are released as soon as the name is added.
                        monikers[0].BindToStorage(null, null, ref propertyBagId, out source);
                        propertyBag = (IPropertyBag)source;
                        object friendlyName = "";
                        propertyBag.Read("FriendlyName", ref friendlyName, IntPtr.Zero);
                        webcams.Add((string)friendlyName);
                        Marshal.ReleaseComObject(source);
                        source = null;
                        Marshal.ReleaseComObject(monikers[0]);
                    }
                }
            }
            catch(Exception ex)
            {
                // Errors are logged, and the names gathered before the failure are still returned.
                logger.Error(ex, $"An unhandled exception has occurred");
            }
            finally
            {
                // Releases a property bag left over when an exception struck between binding and
                // its release in the loop.
                if (source != null)
                {
                    Marshal.ReleaseComObject(source);
                    source = null;
                }
                if (monikerEnum != null)
                {
                    Marshal.ReleaseComObject(monikerEnum);
                    monikerEnum = null;
                }
                monikers = null;
            }

            return webcams;
        }
    }
}
