/*
 * Runs an enhancement-style job either in the current AppDomain or in a temporary child AppDomain,
 * and collects its messages in a shared error list. DomainRun picks the domain and calls
 * CrossDomainRun, which creates a fresh error list, runs the subclass's CrossDomainRunImpl and
 * turns any exception into list entries. It then prints and counts the errors and passes the count
 * and list back to the parent domain, because statics are separate in each AppDomain. The helpers
 * all read the protected settings field, which must be assigned before DomainRun, and they add
 * messages to instanceErrors, which exists only after CrossDomainRun has created it. Temporary
 * copies go to a folder named after the process ID, and that folder is deleted after a
 * child-domain run.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.Remoting;
using System.IO;

namespace Telerik.OpenAccess.Sdk.Enhancer
{
	/// <summary>
	/// Abstract module that provides utility functions and the AppDomain handling.
	/// </summary>
	[Serializable]
	public abstract class EnhancerBase
	{
        /// <summary>
        /// Performs the actual work inside the (possibly separate) appdomain.
        /// </summary>
        protected abstract void CrossDomainRunImpl(AssemblyLoader assemblyLoader);

        /// <summary>
        /// Sets the static only in the AppDomain that calls it. A child domain starts with its own
        /// copy of debug, initialised to false.
        /// </summary>
        public static void SetDebug(bool d)
        {
            debug = d;
        }

        /// <summary>
        /// Removes temporary files.
        /// </summary>
        public static bool RemoveTempFiles()
        {
            // GetTempPath creates the folder if it is missing, so the Delete call below always
            // finds a folder to remove. Any failure gives false instead of an exception.
            string path = GetTempPath();
            try
            {
                Directory.Delete(path, true);
                return !Directory.Exists(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        #region Callback
        /// <summary>
        /// With createDomain false, the job runs directly in the current domain and no temporary
        /// folder cleanup happens here.
        /// </summary>
        protected void DomainRun(bool createDomain)
        {
            if (createDomain)
            {
                AppDomainSetup setup = new AppDomainSetup();
                // ApplicationBase is set to the folder of the concrete enhancer's assembly so the
                // child domain can load that type when the callback target is sent across.
                setup.LoaderOptimization = System.LoaderOptimization.SingleDomain;

                string basepath = Path.GetDirectoryName(new Uri(this.GetType().Assembly.CodeBase).LocalPath);
                setup.ApplicationBase = basepath;
                setup.ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;

                AppDomain ad = AppDomain.CreateDomain("Enhancer.Temporary", null, setup);
                ResolveEventHandler reh = new ResolveEventHandler(SDKResolveEventHandler);

                // The resolver is attached to the calling domain only for the length of the
                // callback. It hands back this assembly when a request for it arrives by simple
                // name.
                AppDomain.CurrentDomain.AssemblyResolve += reh;
                try
                {
                    ad.DoCallBack(CrossDomainRun);
                }
                finally
                {
                    AppDomain.CurrentDomain.AssemblyResolve -= reh;
                    // The nested finally deletes the temp files even if unloading the child domain
                    // throws.
                    try
                    {
                        AppDomain.Unload(ad);
                    }
                    finally
                    {
                        RemoveTempFiles();
                    }
                }
            }
            else
            {
                CrossDomainRun();
            }
        }

        /// <summary>
        /// Subclasses can override this to send messages somewhere other than standard error.
        /// </summary>
        protected virtual void PrintEnhancerError(EnhancerError error)
        {
            Console.Error.WriteLine(error);
        }

		/// <summary>
		/// Performs the execution in the child appdomain
		/// </summary>
		public void CrossDomainRun()
		{
            // Referenced assemblies are resolved relative to the output assembly's folder.
            AssemblyLoader assemblyLoader = new AssemblyLoader(settings.ReferencedAssemblies, Path.GetDirectoryName(settings.OutAssemblyFileName));
            //Multithreading issue with shared member
            instanceErrors = new EnhancerErrorList();

            // In debug mode, exceptions from the job are not caught. They reach the caller, and
            // PrintErrors runs only if the job finishes normally.
            if (debug)
            {
                CrossDomainRunImpl(assemblyLoader);
                PrintErrors();
            }
            else
            {
                try
                {
                    CrossDomainRunImpl(assemblyLoader);
                }
                catch (EnhancerException ex)
                {
                    // Both catch blocks do the same work. ExceptionOccured tells EnhancerException
                    // apart from other exceptions itself.
                    ExceptionOccured(settings.OutAssemblyFileName, ex);
                }
                catch (Exception ex)
                {
                    ExceptionOccured(settings.OutAssemblyFileName, ex);
                }
                finally
                {
                    PrintErrors();
                }
            }
            // parentDomain is non-null only for child-domain runs. Statics written here would stay
            // in the child, so the result is written through a callback that runs in the parent.
            if (parentDomain != null)
            {
                parentDomain.DoCallBack(new CrossAppDomainDelegate(HandBackResult));
            }
            else
            {
                // Same-domain run: the error count is stored directly in this domain's static.
                EnhancerBase.enhancerResult = numErrors;
            }
		}

        /// <summary>
        /// Errors are counted and printed at any verbosity. Warnings print only from VerboseMode 3
        /// and info messages from 4. If settings.PrintErrors is false, nothing is counted,
        /// numErrors stays 0, and the list is kept. If it is true, the list is set to null
        /// afterwards, so HandBackResult then passes a null list.
        /// </summary>
        private void PrintErrors()
        {
            if (settings.PrintErrors)
            {
                ArrayList errors = instanceErrors.ErrorList;
                foreach (EnhancerError error in errors)
                {
                    if (error.IsError)
                    {
                        numErrors++;
                        PrintEnhancerError(error);
                    }
                    if (error.IsWarning && settings.VerboseMode > 2)
                    {
                        PrintEnhancerError(error);
                    }
                    if (error.IsInfo && settings.VerboseMode > 3)
                    {
                        PrintEnhancerError(error);
                    }
                }
                instanceErrors = null;
            }
        }

        /// <summary>
        /// Checks the output assembly on disk, not the temp input copy.
        /// </summary>
        protected bool CecilLightWeightIsEnhanced()
        {
            CecilEnhancer enhancer = new CecilEnhancer();
            enhancer.SourceAssemblyFileName = settings.OutAssemblyFileName;
            enhancer.ReferencedAssemblies = settings.ReferencedAssemblies;
            return enhancer.CheckEnhancedLightWeight();
        }

		/// <summary>
		/// Perform the enhancement operation on a given assembly using Cecil
		/// </summary>
        [CLSCompliant(false)]
        protected bool EnhanceAssemblyWithCecil(IEnhancerMetadata metadata, string licenseKey, string licenseString)
        {
            // The enhancer reads the temp input copy and writes to the output path. Its messages
            // go into the same instanceErrors list.
            CecilEnhancer enhancer = new CecilEnhancer();
            enhancer.SourceAssemblyFileName = settings.InAssemblyFileName;
            enhancer.DestAssemblyFileName = settings.OutAssemblyFileName;
            enhancer.LicenseKey = licenseKey;
            enhancer.LicenseString = licenseString;
            enhancer.Metadata = metadata;
            enhancer.Errors = instanceErrors;
            enhancer.SourceAssemblyFolder = Path.GetDirectoryName(settings.OutAssemblyFileName);
            enhancer.ReferencedAssemblies = settings.ReferencedAssemblies;
            enhancer.VerboseMode = settings.VerboseMode;
            StrongNameKeyPair snkp = null;
            // A key container takes priority. The key file is read only when no container is
            // configured.
            if (settings.KeyContainer != null)
            {
                snkp = new StrongNameKeyPair(settings.KeyContainer);
            }
            byte[] snkp_array = null;
            if (snkp == null)
            {
                if(!string.IsNullOrEmpty(settings.KeyFile)) 
                {
                    snkp_array = ReadKeyFile(settings.KeyFile);
                    if (snkp_array != null)
                        snkp = new StrongNameKeyPair(snkp_array);
                }
            }
            // With no key source, the enhancer's StrongNameKeyPair is not set at all. With an
            // unusable key, it is set to null after a warning, so the assembly is written
            // unsigned.
            if (snkp != null)
            {
                try
                {
                    byte[] pk = snkp.PublicKey;

                    // An empty public key is turned into the same ArgumentException path as a key
                    // that cannot be read.
                    if (pk.Length == 0)
                    {
                        throw new System.ArgumentException("Invalid public key length.");
                    }
                }
                catch (System.ArgumentException ex)
                {
                    AddMessage(ex.Message, EnhancerError.MessageType.TypeWarning, "EnhancedAssemblyBuilder.EnhanceAssemblyKeyFileProtected");
                    snkp = null;
                }
                enhancer.StrongNameKeyPair = snkp;
            }
            return enhancer.ProcessAssembly();
        }

		/// <summary>
		/// Static, so it writes the statics of whichever AppDomain runs it, which is the parent
		/// when it is called through HandBackResult.
		/// </summary>
		private static void ProvideResult( int numErr, EnhancerErrorList l)
		{
            enhancerResult = numErr;
            enhancerErrors = l;
		}

		/// <summary>
		/// This function is used to hand back the number of generated errors to the parent domain
		/// (AppDomain.DoCallBack supports no return types).
		/// </summary>
		public void HandBackResult()
		{
            // Runs through parentDomain.DoCallBack, so the values reach the parent domain's static
            // fields.
            ProvideResult(numErrors, instanceErrors);
		}
        #endregion

        #region utils
        protected static void CheckFastObjectsVersion(Assembly forAssembly)
        {
            Version enhancerVersion = typeof(EnhancerBase).Assembly.GetName().Version;
            Version referencedVersion = GetFastObjectsVersion(forAssembly);
            // Assemblies that do not reference the runtime are accepted without a check.
            if (referencedVersion == null) return; //Not enhanced

            // All four components must match. For example, a runtime reference 2015.3.1221.1
            // against an enhancer 2015.3.1221.2 throws.
            if ((referencedVersion.Major != enhancerVersion.Major) || (referencedVersion.Minor != enhancerVersion.Minor) || (referencedVersion.Build != enhancerVersion.Build) || (referencedVersion.Revision != enhancerVersion.Revision))
                throw new EnhancerException("Version mismatch: The assembly " + forAssembly.FullName
                    + " references the Telerik.OpenAccess runtime " + referencedVersion
                    + ". The Telerik.OpenAccess enhancer version is " + enhancerVersion
                    + ". Please rebuild the assembly or use theTelerik.OpenAccess enhancer version "
                    + referencedVersion);
        }

        private static Version GetFastObjectsVersion(Assembly forAssembly)
        {
            AssemblyName[] referencedAssemblies = forAssembly.GetReferencedAssemblies();

            Version fastObjectsVersion = null;
            foreach (AssemblyName candidate in referencedAssemblies)
            {
                // Only the simple name before the first comma is compared. The first matching
                // reference wins.
                string[] nameNVersionNPublicKey = candidate.FullName.Split(new char[] { ',' });
                string name = nameNVersionNPublicKey[0];
                if (name == "Telerik.OpenAccess")
                {
                    fastObjectsVersion = candidate.Version;
                    break;
                }
            }
            return fastObjectsVersion;
        }


        private void ExceptionOccured(string filename, Exception exc)
        {
            EnhancerError err = null;
            bool isWrappedException = false;
            // An EnhancerException that already carries an EnhancerError is recorded as-is, and no
            // inner-exception details are added.
            if (exc is EnhancerException)
                err = ((EnhancerException)exc).Error;
            if (err == null)
            {
                err = new EnhancerError(filename, exc.Message);
                // Missing-reference failures get a hint instead of a stack dump.
                if (exc.Message.StartsWith("Unable to find assembly reference"))
                {
                    err.ExceptionString = " Please make sure that all referenced assemblies are passed to the enhancer.";
                }
                else if (!(exc is EnhancerException) && 
                         !(exc is System.IO.FileNotFoundException) )
                {
                    // Unexpected exception types keep their full ToString text. Their inner chain
                    // is listed only at VerboseMode 4 or higher.
                    err.ExceptionString = exc.ToString();
                    isWrappedException = settings.VerboseMode >= 4;
                }
                else if (exc is EnhancerException && exc.InnerException != null)
                {
                    isWrappedException = settings.VerboseMode >= 4;
                    // For an EnhancerException without its own error, the listing starts at the
                    // inner exception, so the wrapper is not repeated.
                    exc = exc.InnerException;
                }
            }
            instanceErrors.Add(err);
            // Walks the inner-exception chain and adds one message per exception that has a
            // non-empty stack trace.
            while (isWrappedException && exc != null)
            {
                try
                {
                    string st = exc.StackTrace;
                    if (!string.IsNullOrEmpty(st))
                        instanceErrors.Add(new EnhancerError(filename, exc.ToString()));
                    exc = exc.InnerException;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Copy all files needed for the enhancement to temporary directory
        /// </summary>
        protected void CopyFilesForEnhancment()
        {
            // Copies the output assembly onto the input file name (the temp copy). The pdb is
            // copied only if it exists.
            CopyFileToTemp(settings.OutAssemblyFileName, settings.InAssemblyFileName);
            if (File.Exists(settings.OutPdbFileName))
            {
                CopyFileToTemp(settings.OutPdbFileName, settings.InPdbFileName);
            }
        }

        /// <summary>
        /// Checks the presence of all needed assemblies.
        /// </summary>
        protected void CheckReferencedAssemblies()
        {
            PrintInfoMessage("Check existence of referenced assemblies...", EnhanceVerboseLevels.VERBOSE_PROJECTHANDLING);
            if (settings.ReferencedAssemblies != null)
            {
                // Iterating backwards keeps RemoveAt from skipping entries. For ["a", "", "b"]:
                // index 2 checks b, index 1 removes the empty entry, and index 0 checks a.
                for(int i = settings.ReferencedAssemblies.Count - 1; i >= 0; i--)
                {
                    string refFile = settings.ReferencedAssemblies[i];
                    if (string.IsNullOrEmpty(refFile))
                    {
                        settings.ReferencedAssemblies.RemoveAt(i);
                        continue;
                    }
                    PrintInfoMessage("Checking " + refFile, EnhanceVerboseLevels.VERBOSE_PROJECTHANDLING);
                    // The first missing file stops the whole run with an EnhancerException.
                    if (!File.Exists(refFile))
                        throw new EnhancerException("The referenced assembly '" + refFile + "' could not be found.");
                }
            }
            PrintInfoMessage("Checking referenced assemblies...done.", EnhanceVerboseLevels.VERBOSE_PROJECTHANDLING);
        }

        private static string GetTempPath()
        {
            // For process 1234 this gives the system temp path followed by "_ptil_1234", so runs
            // in different processes do not share files.
            string path = Path.GetTempPath() + "_ptil_" + System.Diagnostics.Process.GetCurrentProcess().Id;
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Constructs a file path in the temp directory using the given filename.
        /// </summary>
        /// <param name="fileName">The filename.</param>
        /// <returns>A complete file path.</returns>
        protected static string MakeTempFilename(string fileName)
        {
            string path = GetTempPath();
            // Only the file name part is kept. For example, an output path ending in App.dll
            // becomes App.dll inside the per-process temp folder.
            return path + Path.DirectorySeparatorChar + Path.GetFileName(fileName);
        }



        /// <summary>
        /// Adds an information message to the error list if the verbose level allows it
        /// </summary>
        protected void PrintInfoMessage(string msg, EnhanceVerboseLevels level)
        {
            // Messages are stored only when VerboseMode reaches the level. Whether they are
            // printed later depends on the thresholds in PrintErrors.
            if (settings.VerboseMode >= (int)level)
            {
                EnhancerError err = new EnhancerError("", msg, EnhancerError.MessageType.TypeInfo);
                instanceErrors.Add(err);
            }
        }

        private void CopyFileToTemp(string fileName, string backupFileName)
        {
            string op = "";
            try
            {
                PrintInfoMessage("Copying file (Source=" + fileName + ", Target=" + backupFileName + "):", EnhanceVerboseLevels.VERBOSE_TEMPFILEHANDLING);
                // The target folder has to exist already. A missing folder is reported as
                // FileNotFoundException, which the catch below wraps.
                if (!Directory.Exists(Path.GetDirectoryName(backupFileName)))
                {
                    throw new FileNotFoundException("Could not find temporary directoy", Path.GetDirectoryName(backupFileName));
                }
                op = "delete " + backupFileName;
                // The existing target is deleted first because File.Copy without overwrite throws
                // if the target already exists.
                File.Delete(backupFileName);
                PrintInfoMessage("  Deleting Target: " + backupFileName + "..." +
                    (!File.Exists(backupFileName) ? "deleted." : " not deleted."), EnhanceVerboseLevels.VERBOSE_TEMPFILEHANDLING);

                // op records the current step, so the wrapped exception names the delete or copy
                // that failed.
                op = "copy " + fileName + " to " + backupFileName;
                File.Copy(fileName, backupFileName);
                PrintInfoMessage("  Copying Source: " + fileName + "..." +
                    (File.Exists(backupFileName) ? "copied." : " not copied."), EnhanceVerboseLevels.VERBOSE_TEMPFILEHANDLING);
            }
            catch (Exception e)
            {
                PrintInfoMessage("operation + " + e.Message, EnhanceVerboseLevels.VERBOSE_TEMPFILEHANDLING);
                throw new EnhancerException(op + " " + e.Message);
            }
        }

        protected void DeleteFile(string fileName)
        {
            try
            {
                PrintInfoMessage("Deleting file (" + fileName + "):", EnhanceVerboseLevels.VERBOSE_TEMPFILEHANDLING);
                // A missing file is reported as info, not treated as an error.
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                    PrintInfoMessage("  " + fileName + "..." +
                        (!File.Exists(fileName) ? "deleted." : "not deleted."), EnhanceVerboseLevels.VERBOSE_TEMPFILEHANDLING);
                }
                else
                {
                    PrintInfoMessage("  File " + fileName + " does not exist.", EnhanceVerboseLevels.VERBOSE_TEMPFILEHANDLING);
                }
            }
            catch (Exception e)
            {
                string op = "delete " + fileName + " " + e.Message;
                PrintInfoMessage(op, EnhanceVerboseLevels.VERBOSE_TEMPFILEHANDLING);
                // Any delete failure becomes an EnhancerException, which stops the current job.
                throw new EnhancerException(op);
            }
        }


		/// <summary>
		/// Performs the resolution of the compatible SDK version when an assembly is fireing an AssemblyResolve event.
		/// </summary>
		/// <param name="sender">Not used.</param>
		/// <param name="args">The event arguments containing the failing assembly</param>
		/// <returns>The loaded assembly</returns>
		public Assembly SDKResolveEventHandler(object sender, ResolveEventArgs args)
		{
		    string name = args.Name;
		    int p = name.IndexOf(',');
			if (p > 0)
			{
				name = name.Substring(0, p);
            }

            Assembly thisassembly = this.GetType().Assembly;
            // The match uses the simple name only, so a request for any version of this assembly
            // gets the loaded one.
            if (thisassembly.GetName().Name.Equals(name))
            {
                return thisassembly;
            }
			PrintInfoMessage("Resolving assembly '" + args.Name + "'.", EnhanceVerboseLevels.VERBOSE_PROJECTHANDLING);
			// Returning null lets the runtime carry on with its normal failure for other
			// assemblies.
			return null;
		}


        private byte[] ReadKeyFile(string name)
        {
            try
            {
                // Any failure to open or read the file becomes a warning plus a null result, so
                // signing is skipped instead of stopping the run.
                FileStream f = new FileStream(name, FileMode.Open, FileAccess.Read);
                byte[] data = new byte[f.Length];
                f.Read(data, 0, data.Length);
                f.Close();
                return data;
            }
            catch (Exception e)
            {
                string msg = "Enhancer: Could not open the key file '" + name +
                    "'.\nYou should use an absolute file name. \n" +
                    "Reason: " + e.Message;
                AddMessage(msg, EnhancerError.MessageType.TypeWarning, "EnhancedAssemblyBuilder.EnhanceAssemblyKeyFile");
                return null;
            }
        }

        private void AddMessage(string msg, EnhancerError.MessageType t, string helpkw)
        {
            // General messages have no file name and use -1 for the line. The help keyword goes
            // with the message.
            EnhancerError err = new EnhancerError(null, msg, -1, null, null, null, null, t);
            err.HelpKeyword = helpkw;
            instanceErrors.Add(err);
        }
        #endregion
        #region Variable declaration
        /// <summary>
        /// Settings for the enhance process.
        /// </summary>
        protected EnhancerSettings settings;
		
		/// <summary>
		/// The appdomain the process runs in.
		/// </summary>
		protected AppDomain parentDomain;
		
		/// <summary>
		/// The instance errors.
		/// </summary>
		protected EnhancerErrorList instanceErrors;
		/// <summary>
		/// Incremented only by PrintErrors. Together with instanceErrors, it is what HandBackResult
		/// passes to the parent domain.
		/// </summary>
		private int numErrors = 0;

        /// <summary>
        /// Shows whether debug is enabled.
        /// </summary>
        protected static bool debug = false;

		/// <summary>
		/// Contains the enhance result;
		/// </summary>
		protected static int enhancerResult;
		/// <summary>
		/// Contains the enhance result errors;
		/// </summary>
        protected static EnhancerErrorList enhancerErrors;
		#endregion

	}
}
