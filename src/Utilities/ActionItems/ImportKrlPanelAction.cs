/*
 * Implements the KRL import panel as a lazily created singleton that holds a single "FileUri"
 * property. Reading Instance builds the object the first time. The constructor creates the
 * property list, resolves its services through Caliburn's IoC, and subscribes to the event
 * aggregator. StartAction stores an optional completion callback and publishes a
 * CommandPanelShowMessage that carries this object. Apply requests a render and ends the instance,
 * while cancel and an abort message only end it. Ending runs the callback once, clears it, sets
 * ActionFinished and drops the static instance, so the next Instance read builds a fresh object
 * whose FileUri is null again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;
using NordaVio.Applications.ViewModels;

namespace NordaVio.Applications.Utilities.ActionItems
{
    /// <summary>
    /// A panel action which will import a KRL file.
    /// </summary>
    public sealed class ImportKrlPanelAction : ICommandPanelAction, IHandle<RequestActionAbortMessage>
    {
        #region Static Fields

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Null until Instance is first read, and null again after EndInstance.
        /// </summary>
        private static ImportKrlPanelAction _activeInstance = null;

        #endregion

        #region Fields

        private ILocalizationService _localizationService;
        private IApplication _application;
        private IEventAggregator _eventAggregator;
        private IConsoleViewModel _console;
        private IApplicationStatusService _applicationStatusService;
        /// <summary>
        /// Set by StartAction and run and cleared by EndInstance, so each callback fires at most
        /// once.
        /// </summary>
        private System.EventHandler<ResultCompletionEventArgs> _completed;

        #endregion

        public string Title
        {
            get { return _localizationService.GetText("LBL_IMPORTKRL_TITLE"); }
        }

        public string Description
        {
            get { return _localizationService.GetText("LBL_IMPORTKRL_DESCRIPTION"); }

        }

        public string AssociatedModelId
        {
            get { return "ImportKrlViewModel"; }
        }

        public string AssociatedSiteId
        {
            get { return "ImportKrlAction"; }
        }

        /// <summary>
        /// Gets the name of the calling command. The class handling the command is responsible for setting this information.
        /// </summary>
        public string CallingCommandName { get; private set; }

        #region Properties

        /// <summary>
        /// Gets the localized apply button text which can be shown on the button in panel.
        /// </summary>
        public string ApplyButtonText
        {
            get { return _localizationService.GetText("BTN_LOAD"); }
        }

        /// <summary>
        /// Gets the localized cancel button text which can be shown on the button in panel.
        /// </summary>
        public string CancelButtonText
        {
            get { return _localizationService.GetText("BTN_CANCEL"); }
        }

        /// <summary>
        /// Holds exactly one entry, named "FileUri", created in the constructor; the FileUri
        /// accessor depends on that entry.
        /// </summary>
        public List<IProperty> ActionProperties { get; internal set; }

        public bool ActionFinished { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Gets the instance of this action in a singleton manner. No dependencies are included yet for simplicity.
        /// </summary>
        public static ImportKrlPanelAction Instance
        {
            get
            {
                // Lazy creation: the constructor, and therefore all the IoC lookups, runs on the
                // first read.
                if (_activeInstance == null)
                {
                    _activeInstance = new ImportKrlPanelAction();
                }

                return _activeInstance;
            }
        }

        private string FileUri
        {
            // First() throws InvalidOperationException when no property is named "FileUri", which
            // happens only if ActionProperties is replaced through its internal setter. The value
            // starts as null.
            get { return (string)this.ActionProperties.Where(p => p.Name == "FileUri").First().Value; }
            set { this.ActionProperties.Where(p => p.Name == "FileUri").First().Value = value; }
        }
        #endregion

        private ImportKrlPanelAction()
        {
            this.ActionProperties = new List<IProperty>() 
            { 
                new UxProperty<string>("FileUri", null)
            };
            // IoC.Get resolves from the application's container at construction time, so Instance
            // must be read only after the container has been configured.
            _application = IoC.Get<VisualComponents.Create3D.IApplication>();
            _eventAggregator = IoC.Get<IEventAggregator>();
            // The subscription is what routes RequestActionAbortMessage to Handle below.
            _eventAggregator.Subscribe(this);
            _console = IoC.Get<VisualComponents.Create3D.IConsoleViewModel>();
            _applicationStatusService = IoC.Get<IApplicationStatusService>();
            _localizationService = IoC.Get<ILocalizationService>();
        }
        /// <summary>
        /// Requests a render, ends the instance and always reports success with true.
        /// </summary>
        public bool ApplyAction()
        {
            IoC.Get<IRenderService>().RequestRender();
            this.EndInstance();
            return true;
        }
        public void CancelAction()
        {
            this.EndInstance();
        }
        private void EndInstance()
        {
            if (_completed != null)
            {
                _completed(this, null);
                _completed = null;
            }

            // Dropping the static reference means the next Instance read builds a new object with
            // a fresh property list.
            _activeInstance = null;
            this.ActionFinished = true;
        }

        /// <summary>
        /// Replaces any stored callback without running it, so a second start before ending
        /// discards the first callback.
        /// </summary>
        public void StartAction(EventHandler<ResultCompletionEventArgs> completed = null)
        {
            _completed = completed;
            _eventAggregator.Publish(new CommandPanelShowMessage(this));
        }


        /// <summary>
        /// An abort request is handled exactly like a user cancel.
        /// </summary>
        public void Handle(RequestActionAbortMessage message)
        {
            this.CancelAction();
        }


    }
}
