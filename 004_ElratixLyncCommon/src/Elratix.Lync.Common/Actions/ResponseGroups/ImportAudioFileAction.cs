namespace Elratix.Lync.Common.Actions.ResponseGroups
{
    using System;

    using Elratix.Lync.Common.Interfaces;
    using Elratix.Lync.Common.PowerShell;
    using Elratix.Lync.Common.Resources;

    /// <summary>
    ///     The import audio file action.
    /// </summary>
    public sealed class ImportAudioFileAction : IAction
    {
        #region Fields

        /// <summary>
        ///     The _file name.
        /// </summary>
        private readonly string _fileName;

        /// <summary>
        ///     The _file path.
        /// </summary>
        private readonly string _filePath;

        /// <summary>
        ///     The _rgs identity.
        /// </summary>
        private readonly string _rgsIdentity;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="ImportAudioFileAction" /> class.
        /// </summary>
        /// <param name="fileName">
        ///     The file name.
        /// </param>
        /// <param name="filePath">
        ///     The file path.
        /// </param>
        /// <param name="rgsIdentity">
        ///     The rgs identity.
        /// </param>
        /// <exception cref="ArgumentNullException">
        ///     Parameter is empty
        /// </exception>
        public ImportAudioFileAction(string fileName, string filePath, string rgsIdentity)
        {
            // All three values are required and are checked in this order. The first missing one
            // names the exception's parameter.
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }

            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException("filePath");
            }

            if (string.IsNullOrEmpty(rgsIdentity))
            {
                throw new ArgumentNullException("rgsIdentity");
            }

            this._fileName = fileName;
            this._filePath = filePath;
            this._rgsIdentity = rgsIdentity;
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///     Gets the result.
        /// </summary>
        public string Result { get; private set; }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Executes the action.
        /// </summary>
        /// <param name="runspace">
        /// The runspace.
        /// </param>
        /// <param name="openApiTools">
        /// ISP tools.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="runspace"/> is not specified.
        /// </exception>
        /// <exception cref="ApplicationException">
        /// Can not retrieve identity of imported file.
        /// </exception>
        public void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
        {
            if (runspace == null)
            {
                throw new ArgumentNullException("runspace", "The powershell runspace is not specified.");
            }

            // The identity, path and name are passed as runspace input under their parameter keys.
            var script = new Script(PSScriptNames.ImportAudioFile);
            script.RunspaceInput.Add(PSParamNames.RgsIdentity, this._rgsIdentity);
            script.RunspaceInput.Add(PSParamNames.FilePath, this._filePath);
            script.RunspaceInput.Add(PSParamNames.Name, this._fileName);

            // Output is read only after the script has run. If ExecuteScript throws, Result keeps
            // its previous value, which is null on a fresh instance.
            runspace.ExecuteScript(script);

            // A null or empty output means no identity came back for the imported file. This is
            // reported as an ApplicationException with a localized message rather than leaving
            // Result null.
            if (script.Result == null || script.Result.Count < 1)
            {
                throw new ApplicationException(LocalizableMessages.AudioFileUnknownImportedId);
            }

            // Only the first output item is kept, converted with ToString. Any further items are
            // ignored.
            this.Result = script.Result[0].ToString();
        }

        #endregion
    }
}
