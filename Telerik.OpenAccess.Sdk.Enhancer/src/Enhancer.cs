/*
 * Rewrites a compiled assembly in place so its persistent classes gain persistence code, and
 * restores the original file when rewriting fails. ConsoleRun and Run each build a fresh instance,
 * may force RunInDomain, and call Start. Start stores the settings in the shared settings field,
 * turns the assembly and key paths into full paths, records the parent domain and calls DomainRun.
 * CrossDomainRunImpl works from those settings: it backs up the assembly and its PDB under
 * temporary names and builds a metadata lookup from attributes, fluent mappings or XML files. It
 * then skips assemblies that are already enhanced, and copies the backups back over the outputs if
 * enhancement does not succeed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Telerik.OpenAccess.Metadata;
namespace Telerik.OpenAccess.Sdk.Enhancer
{
	[Serializable()]
	public class Enhancer : EnhancerBase
	{
			
		public static Enhancer GetInstance()
		{
			return new Enhancer();
		}

		/// <summary>
		/// Console entry point: on failure it prints the message and stack trace of the exception
		/// and of each inner exception, then rethrows; on success it returns enhancerResult, which
		/// is class-level state because it is read from a static method.
		/// </summary>
		public static int ConsoleRun(EnhancerSettings settings)
		{
			Enhancer enhancer = GetInstance();
			// When an exact runtime version is not required, RunInDomain is forced to true,
			// overriding the caller's value.
			if(!settings.RequireExactVersion)
			{
				settings.RunInDomain = true;
			}
			try
			{
				enhancer.Start(settings);
			}
			catch (Exception e)
			{
				while(e!=null)
				{
					Console.WriteLine(e.Message);
					Console.WriteLine(e.StackTrace);
					e = e.InnerException;
					if(e!=null)
					{	
						Console.WriteLine("InnerException:");
					}
				}	
				// A bare throw keeps the original stack trace for the caller after the whole chain
				// has been printed.
				throw;
			}
			return enhancerResult;
		}

		/// <summary>
		/// Returns the instance's error list when one exists, else the class-wide enhancerErrors
		/// list, else null; exceptions from Start are not caught here.
		/// </summary>
		public static ArrayList Run(EnhancerSettings settings)
		{
			Enhancer enhancer = GetInstance();
			if(!settings.RequireExactVersion)
			{
				settings.RunInDomain = true;
			}
			enhancer.Start(settings);
			if (enhancer.instanceErrors != null)
			{
				return enhancer.instanceErrors.ErrorList;
			}
			if (enhancerErrors != null)
			{
				return enhancerErrors.ErrorList;
			}
			return null;
		}
		
		internal void Start(EnhancerSettings settingsPara)
		{	
			settings = settingsPara;
			// The output name is the full path of AssemblyFile, so the assembly is enhanced in
			// place and later steps get an absolute path whatever the current directory is.
			settings.OutAssemblyFileName = Path.GetFullPath( settings.AssemblyFile );
			if ( !String.IsNullOrEmpty( settings.KeyFile ) )
			{
				settings.KeyFile = Path.GetFullPath( settings.KeyFile );
			}
			if ( settings.RunInDomain )
			{
				parentDomain = AppDomain.CurrentDomain;
			}
			else
			{
				parentDomain = null;
			}
			DomainRun( settings.RunInDomain );
		}

		protected override void CrossDomainRunImpl( AssemblyLoader assemblyLoader )
		{
			if ( EnhancerBase.debug && settings.VerboseMode > 10 )
				Debugger.Launch();

			PrintInfoMessage("Enhancing " + settings.OutAssemblyFileName + " ...", EnhanceVerboseLevels.VERBOSE_ENHANCERHANDLING);

			if ( !File.Exists( settings.OutAssemblyFileName ) )
				throw new EnhancerException( "The specified assembly '" + settings.OutAssemblyFileName + "' could not be found." );
			// The original is copied to a temporary input name and read from there, while the
			// output path receives the rewritten file; the PDB follows the same pattern, e.g.
			// C:\app\Model.dll gives C:\app\Model.pdb as the output PDB and a temporary name for
			// its input copy.
			settings.InAssemblyFileName = MakeTempFilename( settings.OutAssemblyFileName );
			settings.OutPdbFileName = Path.ChangeExtension( settings.OutAssemblyFileName, "pdb" );
			settings.InPdbFileName = MakeTempFilename( settings.OutPdbFileName );

			CheckReferencedAssemblies();
			
			// copy original to backup file:
			CopyFilesForEnhancment();
			// No need to load the assembly here; it is loaded only when a mapping source needs it.
			Assembly inAssembly = null;

			// The resolve handler started here is stopped in the finally block after enhancement.
			assemblyLoader.StartResolveHandler();

			IEnhancerMetadata mdLookup;
			// Without NewEnhancer the lookup reads custom attributes directly; otherwise each
			// enabled mapping kind adds one model container, in the order attributes, fluent
			// mappings, then each XML file, and the containers are combined into one lookup.
			if ( !settings.NewEnhancer )
			{
				mdLookup = new EnhancerAttributesMetadata();
			}
			else
			{
				List<MetadataContainer> containers = new List<MetadataContainer>();
				if ( settings.AttributeMapping )
				{
					if ( inAssembly == null )
					{
						// The assembly is loaded from the temporary input copy, and only when
						// attribute or fluent mapping needs it.
						inAssembly = LoadAssembly( inAssembly );
					}
					containers.Add( AttributesMetadataSource.FromAssembly( inAssembly ).GetModel() );
				}

				if ( settings.FluentMapping )
				{
					if ( inAssembly == null )
					{
						inAssembly = LoadAssembly( inAssembly );
					}
					
					const string EXTENSIONS_ASSEMBLY_NAME = "Telerik.OpenAccess.35.Extensions, Version=2015.3.1221.1, Culture=neutral, PublicKeyToken=7ce17eeaf1d59342";
					const string FLUENT_METADATA_SOURCE_TYPE_NAME = "Telerik.OpenAccess.Metadata.Fluent.FluentMetadataSource, " + EXTENSIONS_ASSEMBLY_NAME;
					// The fluent source type is looked up by its assembly-qualified name; if that
					// fails, the extensions DLL is loaded from a bin folder beside the enhancer's
					// parent folder and the lookup is retried.
					Type fluentType = Type.GetType( FLUENT_METADATA_SOURCE_TYPE_NAME );
					if ( fluentType == null )
					{
						// Try to load extensions assembly:
						string enhancerPath = GetType().Assembly.Location;
						// Cuts the file name off the enhancer's location, e.g.
						// X:\tools\sdk\enhancer.exe gives X:\tools\sdk, then X:\tools\sdk\..\bin\
						// plus the DLL name, which resolves to X:\tools\bin.
						int pos = enhancerPath.LastIndexOf( '\\' );
						enhancerPath = enhancerPath.Substring( 0, pos );
						string extensionsAsmPath = enhancerPath + "\\..\\bin\\Telerik.OpenAccess.35.Extensions.dll";
						
						Assembly.LoadFile( extensionsAsmPath );
						fluentType = Type.GetType( FLUENT_METADATA_SOURCE_TYPE_NAME );
					}
					
					// FromAssembly is called through reflection, so no compile-time reference to
					// the extensions assembly is needed; it yields a sequence of metadata sources.
					MethodInfo fileLoader = fluentType.GetMethod( "FromAssembly", BindingFlags.Static | BindingFlags.Public );
					IEnumerable newSourceEnumerable = fileLoader.Invoke( null, new object[] { inAssembly } ) as IEnumerable;
					MetadataSource finalFluentSource = null;
					// Several sources are folded left into nested aggregates, so sources A, B and
					// C become Aggregate(Aggregate(A, B), C); when there are no sources, nothing
					// is added.
					foreach ( MetadataSource newSource in newSourceEnumerable )
					{
						if (finalFluentSource == null)
						{
							finalFluentSource = newSource;
						}
						else
						{
							finalFluentSource = new AggregateMetadataSource( finalFluentSource, newSource );
						}
					}
					if ( finalFluentSource != null )
					{
						containers.Add( finalFluentSource.GetModel() );
					}
				}

				foreach( string mappingFile in settings.XmlMappingFiles )
				{
					containers.Add( XmlMetadataSource.FromUrl( mappingFile ).GetModel() );
				}

				mdLookup = new EnhancerContainerMetadata( containers.ToArray() );
			}

			assemblyLoader.CheckVersion = false;
			// An assembly that is already enhanced is left untouched and counted as a success.
			bool isEnhanced = CecilLightWeightIsEnhanced();
				
			bool ok = false;
			try
			{
				if ( !isEnhanced )
				{
					// The outputs are deleted before rewriting; the temporary copies made earlier
					// remain as the input and as the backup for the restore below.
					DeleteFile( settings.OutAssemblyFileName );
					DeleteFile( settings.OutPdbFileName );

					ok = EnhanceAssemblyWithCecil( mdLookup, settings.LicenseString, settings.LicenseString );
					if ( ok )
					{
						PrintInfoMessage("Enhancing of " + settings.OutAssemblyFileName + " complete.", EnhanceVerboseLevels.VERBOSE_ENHANCERHANDLING);
					}
				}
				else
				{
					ok = true;
					PrintInfoMessage("Enhancing of " + settings.OutAssemblyFileName + " complete.\r\nAssembly was already enhanced.", EnhanceVerboseLevels.VERBOSE_ENHANCERHANDLING);
				}
			}
			finally
			{
				assemblyLoader.StopResolveHandler();
				inAssembly = null;

				// ok stays false when enhancement returns false or throws; in that case the output
				// assembly, and the PDB if a temporary copy of it exists, are replaced by the
				// backups.
				if (!ok)
				{
					try
					{
						PrintInfoMessage("Enhancement was not successfull.", EnhanceVerboseLevels.VERBOSE_TEMPFILEHANDLING);

						PrintInfoMessage("Copy File: " + settings.InAssemblyFileName + " back to : " + settings.OutAssemblyFileName, EnhanceVerboseLevels.VERBOSE_TEMPFILEHANDLING);
						if ( File.Exists( settings.OutAssemblyFileName ) )
						{
							File.Delete( settings.OutAssemblyFileName );
						}
						File.Copy( settings.InAssemblyFileName, settings.OutAssemblyFileName );
						if ( File.Exists( settings.InPdbFileName ) )
						{
							PrintInfoMessage("Copy File: " + settings.InPdbFileName + " back to : " + settings.OutPdbFileName, EnhanceVerboseLevels.VERBOSE_TEMPFILEHANDLING);
							if ( File.Exists( settings.OutPdbFileName ) )
							{
								File.Delete( settings.OutPdbFileName );
							}
							File.Copy( settings.InPdbFileName, settings.OutPdbFileName );
						}
					}
					catch(Exception e)
					{
						// A failed restore is recorded as a warning in the instance errors instead
						// of replacing any exception propagating from the try block.
						EnhancerError err = new EnhancerError("", "Could not copy back original file. " + e.Message, EnhancerError.MessageType.TypeWarning );
						instanceErrors.Add( err );
					}
				}
			}
		}

		/// <summary>
		/// Loads the temporary input copy, not the output path, and turns image-format and load
		/// failures into an EnhancerException with a hint about the likely cause.
		/// </summary>
		private Assembly LoadAssembly( Assembly inAssembly )
		{
			try
			{
				inAssembly = Assembly.LoadFrom( settings.InAssemblyFileName );
			}
			catch ( BadImageFormatException bFE )
			{
				throw new EnhancerException( "The specified assembly '" + settings.InAssemblyFileName + "' cannot be loaded. The problem might be that the enhancer runs in a .NET framework 2.0 vm and the assembly to enhance is a .NET 4.0 assembly or you are trying to enhance a x86 assembly in a 64 bit process or a x64 assembly in a 32 bit process. Please change the required version inside the enhancer.exe.config or venhance.exe.config or switch to 'Any CPU' for this project.", bFE );
			}
			catch ( System.IO.FileLoadException fLE )
			{
				// The inner exception is reported when present, else the FileLoadException itself.
				Exception excp = fLE.InnerException;
				if ( excp == null )
				{
					excp = fLE;
				}
				throw new EnhancerException( "Cannot load input assembly. Is this a delayed-signed assembly? " + excp.Message, excp );
			}
			return inAssembly;
		}
	}
}
