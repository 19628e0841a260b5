// Stand-in for the DigitalPersona U.are.U SDK (DPUruNet) and its readers, which no registry serves
// here. Device side: Reader.Attached holds the readers plugged in; PlaceFinger hands a capture of
// the given quality to a reader that is capturing. Feature extraction keeps the image's bytes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DPUruNet
{
    public class Constants
    {
        public enum ResultCode
        {
            DP_SUCCESS,
            DP_DEVICE_FAILURE
        }

        public enum CaptureQuality
        {
            DP_QUALITY_GOOD,
            DP_QUALITY_POOR
        }

        public enum CapturePriority
        {
            DP_PRIORITY_EXCLUSIVE
        }

        public enum CaptureProcessing
        {
            DP_IMG_PROC_DEFAULT
        }

        public enum ReaderStatuses
        {
            DP_STATUS_READY,
            DP_STATUS_FAILURE
        }

        public class Formats
        {
            public enum Fid
            {
                ANSI
            }

            public enum Fmd
            {
                DP_REG_FEATURES
            }
        }
    }

    public class Fid
    {
        public byte[] Bytes { get; set; }
    }

    public class Fmd
    {
        public byte[] Bytes { get; set; }
    }

    public class CaptureResult
    {
        public Constants.ResultCode ResultCode { get; set; }
        public Constants.CaptureQuality Quality { get; set; }
        public Fid Data { get; set; }
    }

    public class DataResult<T>
    {
        public Constants.ResultCode ResultCode { get; set; }
        public T Data { get; set; }
    }

    public class ReaderStatus
    {
        public Constants.ReaderStatuses Status { get; set; }
    }

    public class Capabilities
    {
        public int[] Resolutions { get; set; }
    }

    public delegate void CaptureCallback(CaptureResult result);

    public class Reader : IDisposable
    {
        public static readonly List<Reader> Attached = new List<Reader>();

        private bool capturing;

        public Reader(string description, int resolution)
        {
            Description = description;
            Capabilities = new Capabilities { Resolutions = new[] { resolution } };
        }

        public event CaptureCallback On_Captured;

        public string Description { get; }

        public Capabilities Capabilities { get; }

        public ReaderStatus Status => new ReaderStatus { Status = Attached.Contains(this) ? Constants.ReaderStatuses.DP_STATUS_READY : Constants.ReaderStatuses.DP_STATUS_FAILURE };

        public Constants.ResultCode GetStatus()
        {
            return Attached.Contains(this) ? Constants.ResultCode.DP_SUCCESS : Constants.ResultCode.DP_DEVICE_FAILURE;
        }

        /// <summary>
        /// The priority is ignored, and the call only reports whether the reader is in Attached.
        /// The SDK's Open claims the reader with that priority.
        /// </summary>
        public Constants.ResultCode Open(Constants.CapturePriority priority)
        {
            return GetStatus();
        }

        /// <summary>
        /// Format, processing and resolution are ignored, so a capture carries whatever bytes
        /// PlaceFinger is given. The SDK captures in the requested format and resolution.
        /// </summary>
        public Constants.ResultCode CaptureAsync(Constants.Formats.Fid format, Constants.CaptureProcessing processing, int resolution)
        {
            capturing = GetStatus() == Constants.ResultCode.DP_SUCCESS;
            return GetStatus();
        }

        public void CancelCapture()
        {
            capturing = false;
        }

        public void Dispose()
        {
            capturing = false;
        }

        public void PlaceFinger(byte[] image, Constants.CaptureQuality quality)
        {
            if (capturing)
            {
                On_Captured?.Invoke(new CaptureResult { ResultCode = Constants.ResultCode.DP_SUCCESS, Quality = quality, Data = new Fid { Bytes = image } });
            }
        }
    }

    public class ReaderCollection : List<Reader>
    {
        public static ReaderCollection GetReaders()
        {
            var readers = new ReaderCollection();
            readers.AddRange(Reader.Attached);
            return readers;
        }
    }

    public static class FeatureExtraction
    {
        public static DataResult<Fmd> CreateFmdFromFid(Fid fid, Constants.Formats.Fmd format)
        {
            return new DataResult<Fmd> { ResultCode = Constants.ResultCode.DP_SUCCESS, Data = new Fmd { Bytes = fid.Bytes } };
        }
    }
}
