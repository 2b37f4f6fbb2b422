/*
 * Implements a dump transformer for a single format ID. TransformDump validates the description's
 * format ID, then runs an external converter on the native dump file and points the
 * transformed-dump fields at the native location. The two accounts-info methods check the format
 * and return the stored string unchanged, so account data passes through in both directions
 * without conversion.
 */
using System;
using System.IO;
using ForeignMigratorCore;
using ForeignMigratorCore.Common;
using ForeignMigratorCore.Logger;

namespace NorneBex
{
    public class Transformer : IDumpTransformer
    {
        /// <summary>
        /// Compared with exact, case-sensitive string equality in checkDumpFormat, so an ID that
        /// differs only in letter case is rejected.
        /// </summary>
        private static readonly string s_supportedFormat = "{34DF212F-46BB-4ac1-B562-3522B9E9EE03}";
        private const string c_converterExecutableFilename = "pre10-backup-convert.exe";
        /// <summary>
        /// {0} receives the full native dump file path and {1} the destination directory; the
        /// quotes keep paths containing spaces as single arguments.
        /// </summary>
        private const string c_converterArgumentsTemplate = "--convert -source \"{0}\" -destination \"{1}\"";

        void checkDumpFormat(DumpDescription desc)
        {
            if (desc.m_FormatID != s_supportedFormat)
            {
                throw new ArgumentException(string.Format("Unknown dump format ID {0}", desc.m_FormatID), "desc");
            }
        }

        private void transformToTargetVersion(DumpDescription desc)
        {
            // Set before the converter runs, so the transformed dump is expected in the same
            // directory under the same file name; that directory is also passed as the converter's
            // destination.
            desc.m_LocalTransformedDumpDirectory = desc.m_LocalNativeDumpDirectory;
            desc.m_LocalTransformedDumpFileName = desc.m_LocalNativeDumpFileName;
            
            string nativeDumpFile = Path.Combine(desc.m_LocalNativeDumpDirectory, desc.m_LocalNativeDumpFileName);
            
            string converterArgs = string.Format(c_converterArgumentsTemplate, 
                nativeDumpFile,
                desc.m_LocalTransformedDumpDirectory);
            Logger.Debug("Starting convertor with args", converterArgs);
            
            string converterStdout, converterStderr;
            int converterExitCode;
            // Blocks until the converter exits; the executable is resolved inside
            // MigratorConfig.ZalnotorBinDir.
            ProcessHelper.SyncExecuteSlientCommand(Path.Combine(MigratorConfig.ZalnotorBinDir, c_converterExecutableFilename), converterArgs,
                out converterExitCode, out converterStdout, out converterStderr);            

            Logger.Debug("Converter stdout", converterStdout);
            Logger.Debug("Converter stderr", converterStderr);
            Logger.Debug("Converter exitCode", converterExitCode.ToString());

            // Any nonzero exit code fails the transform, and the output is logged first so the
            // failure can be diagnosed.
            if (converterExitCode != 0)
            {
                throw new ApplicationException(string.Format("Unable to convert dump to last Panel format"));
            }
                    
        }

        #region IDumpTransformer Members

        public string[] GetSupportedFormats()
        {
            return new string[] { s_supportedFormat };
        }

        public void TransformDump(DumpDescription desc)
        {
            // The format check runs first, so no converter is started for an unrecognised dump.
            checkDumpFormat(desc);
            transformToTargetVersion(desc);            
        }

        public string GetAccountsInfo(DumpDescription desc)
        {
            if (desc == null)
                throw new ArgumentNullException("desc");
            if (desc.m_NativeQuickInfo == null)
                throw new ArgumentNullException("desc.m_NativeQuickInfo");
                                        
            checkDumpFormat(desc);
            return desc.m_NativeQuickInfo;
        }

        public string TransformerDescription
        {
            get { return "Transformer of Zalnotor 9.0 backup dump"; }
        }

        public string AccountsInfoToNativeFormat(DumpDescription desc)
        {
            if (desc == null)
                throw new ArgumentNullException("desc");
            if (desc.m_AccountsInfo == null)
                throw new ArgumentNullException("desc.m_AccountsInfo");

            // Mirrors GetAccountsInfo: after the null checks and format check, the accounts string
            // is returned as is.
            checkDumpFormat(desc);
            return desc.m_AccountsInfo;
        }

        #endregion
    }
}
