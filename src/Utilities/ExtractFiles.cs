using System;
using System.Windows.Forms;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Diagnostics;
using System.IO;
using Microsoft.Tools.WindowsInstallerXml;

namespace EvteTo.ViewClient.Utilities
{
    class ExtractFiles
    {
        /// <summary>
        /// Unpacks the running bundle into a new random folder under the temp path and opens its
        /// AttachedContainer subfolder. Errors are logged and not rethrown.
        /// </summary>
        public static void Extract(BootstrapperApplication bootstrapperApplication)
        {
            // using wix.dll API
            string uri = bootstrapperApplication.Engine.StringVariables["WixBundleOriginalSource"];

            // get the temp path and create a temp folder there
            string tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            // this is the object that handles the extraction
            Unbinder unbinder = null;

            try
            {
                // make the unbinder object
                unbinder = new Unbinder();

                // extract
                unbinder.Unbind(uri, OutputType.Bundle, tempPath);

                ViewClientBA.LogMessage("Extracting packages to: " + tempPath, ViewClientBA.GetMethodName());
                // Starting a folder path opens it in the shell's file browser.
                Process.Start(tempPath + @"\" + "AttachedContainer");
            }
            catch (Exception e)
            {
                ViewClientBA.LogMessage("ERROR: " + e.ToString(), ViewClientBA.GetMethodName());
                return;
            }
            finally
            {
                // delete the temp files created by extraction
                if (unbinder != null)
                {
                    // Runs after success and failure alike, including the return inside the catch.
                    unbinder.DeleteTempFiles();
                }
            }
        }

    }
}
