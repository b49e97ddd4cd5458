using System.ComponentModel.Composition;
using VisualComponents.Create3D;

namespace NordaVio.Applications.Helpers
{
    /// <summary>
    /// Commands on the host's 3D view that the job map uses (the layout screenshot of a job).
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class cksCommands
    {
        private readonly IApplication m_App;

        [ImportingConstructor]
        public cksCommands(IApplication app)
        {
            m_App = app;
        }

        /// <summary>
        /// Saves the active 3D window, rendered on a white background, as an image of the given size and format.
        /// </summary>
        public void SaveScreenToBmpWhiteBackground(ImageFormat format, string fileName, int width, int height)
        {
            IWindow3D window = m_App.ActiveWindow;
            window.Render();
            window.SaveScreenshot(fileName, format, width, height, true);
        }
    }
}
