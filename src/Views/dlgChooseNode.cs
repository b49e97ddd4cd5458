/*
 * Dialog for picking the layout node a robot base attaches to. The caller sets Robot, and
 * optionally SelectedNode, before showing it. OnLoad localizes the texts and builds a tree
 * starting at the world root, walking every node recursively. It preselects the item whose node
 * equals SelectedNode, or else the world item. OK is enabled only while an item carrying an
 * ISimNode is selected, and a double click also accepts. OnFormClosed copies DialogResult into
 * Result and, on OK, the chosen node into SelectedNode.
 */
using System;
using System.Windows.Forms;
using NordaVio.Applications.Services;
using NordaVio.Applications.ViewModels;
using VisualComponents.Create3D;

namespace NordaVio.Applications.Views
{
    /// <summary>
    /// Lets the user choose the node of the layout a robot base is attached to: the world and,
    /// below it, every node of the layout's components. Result is OK when a node was chosen;
    /// KeepWorldPosition tells whether the base keeps its place in the world.
    /// </summary>
    public class dlgChooseNode : Form
    {
        private TreeView tvwNodes;
        private CheckBox chkKeepWorldPosition;
        private Button cmdOk;
        private Button cmdCancel;

        private CmoRobotViewModel m_Robot;
        private ISimNode m_SelectedNode;

        public dlgChooseNode()
        {
            InitializeComponent();
            // Result starts as Cancel, so a caller reading it before the form has closed sees
            // Cancel.
            Result = DialogResult.Cancel;
        }

        #region Properties

        public CmoRobotViewModel Robot
        {
            get { return m_Robot; }
            set { m_Robot = value; }
        }

        public ISimNode SelectedNode
        {
            get { return m_SelectedNode; }
            set { m_SelectedNode = value; }
        }

        public DialogResult Result { get; private set; }

        public bool KeepWorldPosition
        {
            // Read straight from the checkbox, which starts checked.
            get { return chkKeepWorldPosition.Checked; }
        }

        #endregion

        /// <summary>
        /// cmdOk starts disabled and is enabled by tvwNodes_AfterSelect once an item is selected.
        /// </summary>
        private void InitializeComponent()
        {
            tvwNodes = new TreeView();
            chkKeepWorldPosition = new CheckBox();
            cmdOk = new Button();
            cmdCancel = new Button();
            Panel frmButtons = new Panel();

            tvwNodes.Dock = DockStyle.Fill;
            tvwNodes.HideSelection = false;
            tvwNodes.AfterSelect += tvwNodes_AfterSelect;
            tvwNodes.NodeMouseDoubleClick += tvwNodes_NodeMouseDoubleClick;

            chkKeepWorldPosition.Dock = DockStyle.Bottom;
            chkKeepWorldPosition.Checked = true;
            chkKeepWorldPosition.Padding = new Padding(4, 0, 0, 0);

            cmdCancel.Dock = DockStyle.Right;
            cmdCancel.DialogResult = DialogResult.Cancel;
            cmdOk.Dock = DockStyle.Right;
            cmdOk.DialogResult = DialogResult.OK;
            cmdOk.Enabled = false;

            frmButtons.Dock = DockStyle.Bottom;
            frmButtons.Height = 32;
            frmButtons.Padding = new Padding(4);
            frmButtons.Controls.Add(cmdOk);
            frmButtons.Controls.Add(cmdCancel);

            Controls.Add(tvwNodes);
            Controls.Add(chkKeepWorldPosition);
            Controls.Add(frmButtons);

            AcceptButton = cmdOk;
            CancelButton = cmdCancel;
            ClientSize = new System.Drawing.Size(360, 480);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Robot must be set before the dialog is shown, since the language database and world
            // are reached through it.
            ILanguageDatabase languageDatabase = m_Robot.JobMaps.LanguageDatabase;
            Text = languageDatabase.GetStr("CAP_CHOOSE_NODE");
            chkKeepWorldPosition.Text = languageDatabase.GetStr("LBL_KEEP_WORLD_POSITION");
            cmdOk.Text = languageDatabase.GetStr("BTN_OK");
            cmdCancel.Text = languageDatabase.GetStr("BTN_CANCEL");

            ISimNode worldRoot = m_Robot.JobMaps.LANDALIASim.World.WorldRoot;
            TreeNode worldItem = new TreeNode(languageDatabase.GetStr("LBL_WORLD"));
            worldItem.Tag = worldRoot;
            tvwNodes.Nodes.Add(worldItem);
            AddChildNodes(worldItem, worldRoot);
            worldItem.Expand();

            // AddChildNodes has already selected the item matching m_SelectedNode if one exists;
            // only otherwise does the world item become the selection.
            if (tvwNodes.SelectedNode == null)
            {
                tvwNodes.SelectedNode = worldItem;
            }
        }

        /// <summary>
        /// Adds the children of node below item; a component's root node shows the component's name.
        /// </summary>
        private void AddChildNodes(TreeNode item, ISimNode node)
        {
            foreach (ISimNode child in node.Children)
            {
                string text = child.Name;
                // A component's root node shows the component's name instead of the node's name.
                if (child.Component != null && child.Component.RootNode == child)
                {
                    text = child.Component.Name;
                }

                TreeNode childItem = new TreeNode(text);
                childItem.Tag = child;
                item.Nodes.Add(childItem);
                if (child == m_SelectedNode)
                {
                    tvwNodes.SelectedNode = childItem;
                }
                // Recursion runs depth-first, so every descendant of the world root gets an item.
                AddChildNodes(childItem, child);
            }
        }

        private void tvwNodes_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Every item built here carries an ISimNode tag, so any selection enables OK.
            cmdOk.Enabled = e.Node != null && e.Node.Tag is ISimNode;
        }

        private void tvwNodes_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            tvwNodes.SelectedNode = e.Node;
            // Setting DialogResult on a modal form closes it, so a double click on any item
            // accepts that item.
            DialogResult = DialogResult.OK;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);

            // On Cancel SelectedNode keeps the value the caller set.
            Result = DialogResult;
            if (Result == DialogResult.OK && tvwNodes.SelectedNode != null)
            {
                m_SelectedNode = tvwNodes.SelectedNode.Tag as ISimNode;
            }
        }
    }
}
