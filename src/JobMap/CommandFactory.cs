/*
 * Turns job map content into job map commands, either from XML elements or by wrapping existing
 * program statements, and MEF exports it as IkbCommandFactory. The XML overload of LoadCommand
 * dispatches on the element name. Most cases go through addJMxmlCommand, which adds a statement
 * node of the given type to the job map, fetches that node's command and fills it from the XML.
 * MotCmd and ParCmd elements dispatch again on a key read from a JobMap or JobMap2 child, and user
 * keys create UserStatement nodes. IfThenCmd and IfElseCmd add nothing and instead return a branch
 * of the nearest enclosing If command. Both overloads report failure as false with a null command.
 */
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.JobMap.JobMapCommands;
using NordaVio.Applications.JobMap.ViewModels;
using NordaVio.Applications.Services;
using NordaVio.Applications.Settings;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;

namespace NordaVio.Applications.JobMap
{
    [Export(typeof(IkbCommandFactory))]
    [Export]
    public class CommandFactory :IkbCommandFactory
    {
        /// <summary>
        /// These members are filled by MEF composition and stay null until the factory has been
        /// composed.
        /// </summary>
        [Import(typeof(IDockAwareWindowManager))]
        public IDockAwareWindowManager WindowManager;

        [Import]
        public IApplication LANDALIASim { get; set; }
        [Import]
        public IMessages Msg { get; set; }
        [Import]
        public IHelp Help { get; set; }
        [Import]
        public ILanguageDatabase LanguageDatabase { get; set; }
        [Import]
        public SettingsGeneral SettingsGeneral { get; set; }
        /// <summary>
        /// Both values are read from the imported settings on each access.
        /// </summary>
        public string Name { get { return SettingsGeneral.ProductName; } }
        public string FullVersion { get { return SettingsGeneral.Version.ToString(); } }

        /// <summary>
        /// Returns true with the created or found command, or false with null for an unknown
        /// element name or a failed load.
        /// </summary>
        public bool LoadCommand(JobMapViewModel jobMap, XmlElement xmlNode, out IkbJobMapCommand outJobMapCommand)
        {
            switch (xmlNode.Name)
            {
                    case "MotCmd":
                    return addJmxmlMotCmd(jobMap, xmlNode, out outJobMapCommand);

                    case "MotCircCmd":
                    return addJMxmlCommand<CircStatement>(jobMap, xmlNode, out outJobMapCommand);

                    case "KRLCmd":
                    return addJMxmlCommand<UserKrlStatement>(jobMap, xmlNode, out outJobMapCommand);

                    case "SubCmd":
                    return addJMxmlSubCmd(jobMap, xmlNode, out outJobMapCommand);

                    case "ParCmd":
                    case "ParCmd2":
                    return addJMxmlParCmd(jobMap, xmlNode, out outJobMapCommand);

                    case "HaltCmd":
                    return addJMxmlCommand<IHaltStatement>(jobMap, xmlNode, out outJobMapCommand);

                    case "FoldCmd":
                    return addJMxmlCommand<FoldStatement>(jobMap, xmlNode, out outJobMapCommand);

                    case "WhileCmd":
                    return addJMxmlCommand<IWhileStatement>(jobMap, xmlNode, out outJobMapCommand);

                    case "IfCmd":
                    return addJMxmlCommand<IIfStatement>(jobMap, xmlNode, out outJobMapCommand);

                    case "IfThenCmd":
                    // Walks up from the job map's current command through Parent links. The Then
                    // branch is only found if an IfCmd was loaded earlier and the current command
                    // is that If command or lies inside it.
                    var ifStatement = findParentIfCommand(jobMap.CurrentCommand);
                    if (ifStatement != null)
                    {
                        outJobMapCommand =  ifStatement.ThenCommand;
                        return true;
                    }
                    outJobMapCommand = null;
                    return false;
                    
                    case "IfElseCmd":
                    // Same search as IfThenCmd, returning the Else branch instead.
                    ifStatement = findParentIfCommand(jobMap.CurrentCommand);
                    if (ifStatement != null)
                    {
                        outJobMapCommand = ifStatement.ElseCommand;
                        return true;
                    }
                    outJobMapCommand = null;
                    return false;

                    case "SetPropertyCmd":
                    return addJMxmlCommand<ISetPropertyStatement>(jobMap, xmlNode, out outJobMapCommand);

                    case "SetBaseCmd":
                    return addJMxmlCommand<ISetBaseStatement>(jobMap, xmlNode, out outJobMapCommand);

                    case "SetToolCmd":
                    return addJMxmlCommand<ISetToolStatement>(jobMap, xmlNode, out outJobMapCommand);

                    case "PathCmd2":
                    return addJMxmlCommand<PathStatement>(jobMap, xmlNode, out outJobMapCommand);

                    case "CallSubCmd":
                    return addJMxmlCommand<ICallStatement>(jobMap, xmlNode, out outJobMapCommand);

                    case "UnknownCmd":
                    return addJMxmlCommand<IUnknownStatement>(jobMap, xmlNode, out outJobMapCommand);

                    case "CFPCmd":
                    return addJMxmlCommand<CFPStatement>(jobMap, xmlNode, out outJobMapCommand);

                    case "TimerCmd":
                    return addJMxmlCommand<ITimerStatement>(jobMap, xmlNode, out outJobMapCommand);

                    case "StopwatchCmd":
                    return addJMxmlCommand<StopwatchStatement>(jobMap, xmlNode, out outJobMapCommand);
              default:
                    outJobMapCommand = null;
                    return false;
            }
        }

        /// <summary>
        /// Recursion ends at the first IfWrapperCmd or when a null Parent is reached.
        /// </summary>
        private IfWrapperCmd findParentIfCommand(IkbJobMapCommand command)
        {
            if (command == null)
            {
                return null;
            }

            if (command is IfWrapperCmd)
            {
                return (IfWrapperCmd)command;
            }

            return findParentIfCommand(command.Parent);
        }

        /// <summary>
        /// Unlike the XML overload, no node is added; an existing statement is wrapped. The checks
        /// run in order and the first match wins, so a statement that already carries its own job
        /// map command returns that command rather than a new wrapper. Unlisted statement types
        /// give false.
        /// </summary>
        public bool LoadCommand(JobMapViewModel jobMap, IStatement statement, out IkbJobMapCommand outJobMapCommand)
        {
            outJobMapCommand = null;
            if (statement == null)
            {
                return false;
            }

            if (statement is IJobMapCommandStatement)
            {
               outJobMapCommand = ((IJobMapCommandStatement)statement).JobMapCommand;
                return true;
            }

            if (statement is ICallStatement)
            {
                outJobMapCommand = new CallRoutineWrapperCmd(jobMap, (ICallStatement)statement);
                return true;
            }

            if (statement is IHaltStatement)
            {
                outJobMapCommand = new HaltWrapperCmd(jobMap, (IHaltStatement)statement);
                return true;
            }
            if (statement is IIfStatement)
            {
                outJobMapCommand = new IfWrapperCmd(jobMap, (IIfStatement)statement);
                return true;
            }
            if (statement is IWhileStatement)
            {
                outJobMapCommand = new WhileWrapperCmd(jobMap, (IWhileStatement)statement);
                return true;
            }

            if (statement is ISetPropertyStatement)
            {
                outJobMapCommand = new SetPropertyWrapperCmd(jobMap, (ISetPropertyStatement)statement);
                return true;
            }
            if (statement is ISetBaseStatement)
            {
                outJobMapCommand = new SetBaseWrapperCmd(jobMap, (ISetBaseStatement)statement);
                return true;
            }
            if (statement is ISetToolStatement)
            {

                outJobMapCommand = new SetToolWrapperCmd(jobMap, (ISetToolStatement)statement);
                return true;
            }
            if (statement is ITimerStatement)
            {
                outJobMapCommand = new TimerWrapperCmd(jobMap, (ITimerStatement)statement);
                return true;
            }

            if (statement is IUnknownStatement)
            {
                outJobMapCommand = new UnknownWrapperCmd(jobMap, (IUnknownStatement)statement);
                return true;
            }

            return false;
            }

        /// <summary>
        /// Adds a new statement node of type T, gets the command bound to it and lets the command
        /// read its settings from the element. Any exception on the way becomes false with a null
        /// command.
        /// </summary>
        private bool addJMxmlCommand<T>(JobMapViewModel jobMap, XmlElement xmlElement, out IkbJobMapCommand outJobMapCommand) where T : IStatement
        {
            try
            {
                outJobMapCommand = jobMap.GetJobmapCommand(jobMap.AddCommandNode<T>());
                outJobMapCommand.xmlGet(xmlElement);
                return true;
            }
            catch (System.Exception)
            {
                outJobMapCommand = null;
                return false;
            }
        }

        /// <summary>
        /// Motion elements are told apart by key: GOTOPT gives PTP, GOTOLI gives linear and GOTOHO
        /// gives PTP home. Any other key gives false.
        /// </summary>
        private bool addJmxmlMotCmd(JobMapViewModel jobMap, XmlElement xmlNode, out IkbJobMapCommand outJobMapCommand)
        {
            string key = GetCommandKey (xmlNode);
            switch (key)
            {
                case "GOTOPT":return addJMxmlCommand<PtpStatement>(jobMap, xmlNode, out outJobMapCommand);
                 case "GOTOLI":return addJMxmlCommand<LinStatement>(jobMap, xmlNode, out outJobMapCommand);
                 case "GOTOHO":return addJMxmlCommand<PtpHomeStatement>(jobMap, xmlNode, out outJobMapCommand);
            }
            
            outJobMapCommand = null;
            return false;
        }

        /// <summary>
        /// OUTPUT and OUTPT2 both produce a SetOutputStatement.
        /// </summary>
        private bool addJMxmlParCmd(JobMapViewModel jobMap, XmlElement xmlElement, out IkbJobMapCommand outJobMapCommand)
        {
            string key = GetCommandKey(xmlElement);
            switch (key)
            {
                case "MESSAG":
                     return addJMxmlCommand<CommentStatement>(jobMap, xmlElement, out outJobMapCommand);
                    case "OUTPUT":
                      return addJMxmlCommand<SetOutputStatement>(jobMap, xmlElement, out outJobMapCommand);
                    case "OUTPT2":
                     return addJMxmlCommand<SetOutputStatement>(jobMap, xmlElement, out outJobMapCommand);
                    case "INPUT_":
                     return addJMxmlCommand<GetInputStatement>(jobMap, xmlElement, out outJobMapCommand);
                    case "WAIT2_":
                    return addJMxmlCommand<WaitStatement>(jobMap, xmlElement, out outJobMapCommand);
            }
            // Any key that starts with USER or USRA and is not matched above is treated as a
            // numbered user command.
            if (key.StartsWith("USER") || key.StartsWith("USRA"))
            {
                return addJMxmlUserCommand(jobMap, xmlElement, out outJobMapCommand);
            }

            outJobMapCommand = null;
            return false;
        }

        /// <summary>
        /// The routine number is taken from the text after the four-letter prefix, so "USER12"
        /// gives 12. If the rest is not a number, TryParse leaves 0. The user command is
        /// initialized with that number before it reads its XML.
        /// </summary>
        private bool addJMxmlUserCommand(JobMapViewModel jobMap, XmlElement xmlElement, out IkbJobMapCommand outJobMapCommand)
        {
            try
            {
                string key = GetCommandKey(xmlElement);
                int userRoutineNum = 0;

                int.TryParse (key.Substring(4), out userRoutineNum);

                var statement = jobMap.AddCommandNode<UserStatement>();
                UserCmd userCom = statement.UserCommand;

                userCom.Initialize(userRoutineNum);

                userCom.xmlGet(xmlElement);
                outJobMapCommand = userCom;
                return true;
            }
            catch (System.Exception)
            {
                outJobMapCommand = null;
                return false;
            }
        }

        /// <summary>
        /// A SubCmd that is the first child of its parent stands for the main routine and is filled
        /// from the XML. Any other SubCmd refers by SubName to a routine that is created and filled
        /// if it is new; an existing routine is returned as it is, without reading the XML again.
        /// </summary>
        private bool addJMxmlSubCmd(JobMapViewModel jobMap, XmlElement xmlNode, out IkbJobMapCommand outJobMapCommand)
        {
            var parameters = xmlNode.SelectSingleNode("Parameters") as XmlElement;
            string subName = parameters.GetAttribute("SubName");

            if (xmlNode.ParentNode.FirstChild == xmlNode)
            {
                outJobMapCommand = jobMap.GetJobmapCommand(jobMap.Robot.rslExecutor.Program.MainRoutine);
                outJobMapCommand.xmlGet(xmlNode);
                return true;
            }

            var subRoutine = jobMap.Program.Routines.FirstOrDefault (t=>t.Name == subName);
            if (subRoutine == null)
            {
                outJobMapCommand = jobMap.GetJobmapCommand(jobMap.AddRoutineNode(subName));
                outJobMapCommand.xmlGet(xmlNode);
                return true;
            }
            else
            {
                outJobMapCommand = jobMap.GetJobmapCommand(subRoutine);
                return true;
            }
        }

        /// <summary>
        /// The first child named JobMap or JobMap2 supplies the Key attribute. If there is none the
        /// key stays empty, and in both cases the result is passed through
        /// JobMapViewModel.KeyPrefix before it is returned.
        /// </summary>
        private static string GetCommandKey(XmlElement xmlNode)
        {
            string key = string.Empty;
           
            foreach (XmlElement child  in xmlNode.ChildNodes)
            {
                if (child.Name == "JobMap")
                {
                    key = child.GetAttribute("Key");
                    break;
                }
                else if (child.Name == "JobMap2")
                {
                    key = child.GetAttribute("Key");
                    break;
                }
            }
            key = JobMapViewModel.KeyPrefix(key);


            return key;
        }
    }
}
