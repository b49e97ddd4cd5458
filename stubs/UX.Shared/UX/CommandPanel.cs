// Stand-in for the host API (VisualComponents.UX.Shared, .UX.Shared.Commands): the command-panel contracts
// (an action with properties shown in the host's side panel, and the view model the panel hosts) and the
// options-backstage contracts (a setting page and its header).
using System.Collections.Generic;
using VisualComponents.Create3D;

namespace VisualComponents.UX.Shared
{
    /// <summary>An action the host's command panel runs: it has properties and is applied or cancelled.</summary>
    public interface ICommandPanelAction
    {
        List<IProperty> ActionProperties { get; }
        bool ActionFinished { get; }
        bool ApplyAction();
        void CancelAction();
    }

    /// <summary>A page of the host's options backstage.</summary>
    public interface ISettingViewModel
    {
    }

    /// <summary>The header (caption key, icon, id) of a backstage page.</summary>
    public interface IHeaderModel
    {
        string Header { get; }
        string Icon { get; }
        string Id { get; }
    }

    public class HeaderModel : IHeaderModel
    {
        public HeaderModel(string header, string icon, string id)
        {
            Header = header;
            Icon = icon;
            Id = id;
        }

        public string Header { get; private set; }

        public string Icon { get; private set; }

        public string Id { get; private set; }
    }
}

namespace VisualComponents.UX.Shared.Commands
{
    /// <summary>A view model the host's command panel shows.</summary>
    public interface ICommandViewModel
    {
    }
}
