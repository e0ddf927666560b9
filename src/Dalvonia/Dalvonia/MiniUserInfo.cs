/*
 * Plain data holder for a plan type, used and allowed computer counts, and ColdCap.
 */
using System;
using LanreNor;

namespace Dalvonia
{
    public class MiniUserInfo
    {
        public OnlineSettings.PlanType PlanType;
        public int UsedComputers;
        public int ComputersCapacity;
        public UInt64 ColdCap;
    }
}
