/*
 * A serial command as byte arrays for the command and its acknowledgement, with a timeout, a
 * response setter, Complete taking a success flag, and a bool-carrying CommandComplete event.
 */
using System;

namespace DeviceService.Helpers
{
    public interface iSerialCommand
    {
        event EventHandler<bool> CommandComplete;

        void Initialize();

        byte[] GetCommand();

        byte[] GetAcknowledgement();

        void SetResponse(byte[] response);

        int GetTimeout();

        void Complete(bool success);
    }
}
