/*
 * Lazily loads one shared ResourceManager from Rescources.dll in the configured root directory and
 * returns it through the ref parameter. The result is false while the file is absent, and because
 * the field then stays null a later call tries the load again.
 */
using System;
using System.Resources;
using System.IO;
using System.Threading;
using System.Reflection;

namespace Dalvonia
{
    public sealed class DalvoniaResource
    {
        private static volatile ResourceManager uniqueInstance;
        static private object syncRoot = new Object();

        static public bool GetResInstance(ref ResourceManager Instance)
        {
            if (uniqueInstance == null)
            {
                Monitor.Enter(syncRoot);
                try
                {
                    // The second null test inside the lock stops two threads that both saw null
                    // from loading the assembly twice; the volatile field makes the finished
                    // instance visible to them.
                    if (uniqueInstance == null)
                    {
                        Settings st = Settings.GetInstance();
                        st.LoadFeaturesXML();
                        string filePath = GHelper.AddBS(st._DalvoniaPaths.RootDirectory) + "Rescources.dll";
                        if (File.Exists(filePath))
                        {
                            Assembly asm = Assembly.LoadFile(filePath);
                            string[] resNames = asm.GetManifestResourceNames();
                            // The base name is the first manifest resource name without its
                            // suffix, so "App.Strings.resources" becomes "App.Strings".
                            string str = resNames[0].Replace(".resources", string.Empty);
                            uniqueInstance = new ResourceManager(str, asm); 
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(syncRoot);
                }
            }
            Instance = uniqueInstance;
            if (Instance == null)
                return  false;
            else
                return true;
        }

        private DalvoniaResource()
        { }
    }


}
