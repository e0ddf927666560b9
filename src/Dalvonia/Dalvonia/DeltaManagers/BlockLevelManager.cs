/*
 * Chooses the block-level delta method for a file by asking xdeltaManager whether xdelta can be
 * used on it. Rsync is chosen when that check reports ErrFailFindBase or ErrStartNewVersion, and
 * XDelta for every other result, so GetBlockLevelType never returns NoBlockLevel.
 */
namespace Dalvonia.DeltaManagers
{
    using System.Security.Cryptography;
    using JalteTra;
    using Dalvonia;
    using Dalvonia.Scheduler;
    using LanreNor;
    using Dalvonia.xDeltaManager;

    class BlockLevelManager
    {
        public enum BlockLevelType
        {
            NoBlockLevel,
            Rsync,
            XDelta
        }

        public static BlockLevelType GetBlockLevelType(string path)
        {
            if(IsUseRSync(path))
            {
                return BlockLevelType.Rsync;
            }
            else
            {
                return BlockLevelType.XDelta;
            }
        }

        private static bool IsUseRSync(string path)
        {
            // A fresh xdeltaManager is created for every query.
            xdeltaManager xdelta = new xdeltaManager();
            xdeltaManager.ErrorCodes result = xdelta.IsUseXdeltaOnFile(path);
            return result == xdeltaManager.ErrorCodes.ErrFailFindBase || result == xdeltaManager.ErrorCodes.ErrStartNewVersion;
        }
    }
}
