/*
 * Plain record of one remote server's status: its byte ID, online and master flags, and a response
 * time starting at UInt16.MaxValue.
 */
using System;

namespace OverShootGeneralPlugin.GameObjects
{
    public sealed class RemoteNetworkServerInfo
    {

        public Byte ServerID = 0;
        public Boolean Online = false;
        public UInt16 ResponseTime = UInt16.MaxValue;
        public Boolean Master = false;

        public RemoteNetworkServerInfo(Byte id)
        {
            this.ServerID = id;
        }
    }
}
