/*
 * Inserts a job-map statement whose type is given by name, driven by a PropertyCollection of
 * arguments. Execute decodes one to three arguments, accepting int or bool flags, and dispatches
 * to one of three helpers. The helpers resolve the type with Type.GetType, build the matching
 * generic AddCommandNode overload of JobMapViewModel for it, and invoke it on the current job map.
 * Routines are handled through AddRoutineNode instead. When an added statement can hold children,
 * it becomes the current command, so later statements nest inside it.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using VisualComponents.Create3D;
using VisualComponents.Python;
using VisualComponents.UX.Shared;
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.Utilities;
using NordaVio.Applications.JobMap;

namespace NordaVio.Applications.Utilities.ActionItems
{
    [Export(typeof(IActionItem))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class LoadStatementAction : ActionItem
    {
        /// <summary>
        /// Parameterless, so it imports nothing and does not register with any can-execute helper.
        /// </summary>
        public LoadStatementAction()
        : base("LoadStatementAction")
        {

        }

        public override void Execute(PropertyCollection args)
        {
            // args[0] is the statement type name. The value ignore, compared without case, makes
            // every helper return without doing anything.
            string typeName = args[0].Value as string;
            string name = string.Empty;
            // With two arguments, a string second value is a name, and an int or bool is the
            // before flag. An int counts as true only when it equals 1, so 2 means false.
            if (args.Count == 2) //typename,before
            {
                if (args[1].Value is string)
                {
                    name = args[1].Value as string;
                    AddStatement(typeName, name);
                }
                else if (args[1].Value is int)
                {
                    bool before = (int)args[1].Value == 1;
                    AddStatement(typeName, before);
                }
                else if (args[1].Value is bool)
                {
                    bool before = (bool)args[1].Value;
                    AddStatement(typeName, before);
                }
                else
                {
                    JobMapsViewModel.GlobalJobMaps.Msg.PrintErrMsg("ERR_UNEXPECTED_ERROR", "Invalid parameters for loadstatementaction");
                }

            }
            else if (args.Count == 3) //typename,before,childrenfirst
            {
                bool before = false;
                bool childrenFirst = false;
                if (args[1].Value is int)
                {
                    before = (int)args[1].Value == 1;
                }
                else if (args[1].Value is bool)
                {
                    before = (bool)args[1].Value;
                }
                if (args[2].Value is int)
                {
                    childrenFirst = (int)args[2].Value == 1;
                }
                else if (args[2].Value is bool)
                {
                    childrenFirst = (bool)args[2].Value;
                }
                if (childrenFirst)
                {
                    // When childrenFirst is set, the before flag is passed on as first, meaning
                    // the statement is inserted at the start of the current command's children.
                    AddStatementChild(typeName, before);
                }
                else
                {
                    AddStatement(typeName, before);
                }
            }
            else //typename
            {
                // Any other count, including one argument, adds the statement without a position
                // and with an empty name.
                AddStatement(typeName, name);
            }
        }

        /// <summary>
        /// Adds the statement as a sibling of the current command, before or after it, using
        /// AddCommandNode(IkbJobMapCommand, bool).
        /// </summary>
        private void AddStatement(string statementType, bool before)
        {
            if (String.Equals("ignore", statementType, StringComparison.InvariantCultureIgnoreCase))
                return;

            JobMapViewModel root = JobMapsViewModel.GlobalJobMaps.CurrentJobMap as JobMapViewModel;
            if (root == null)
                return;

            // Type.GetType needs an assembly-qualified name unless the type lives in the calling
            // assembly or the core library.
            Type type = Type.GetType(statementType);
            if (type == null)
            {
                JobMapsViewModel.GlobalJobMaps.Msg.PrintErrMsg("ERR_UNEXPECTED_ERROR", "Statement type not found in loadstatementaction");
                return;
            }
            // A routine cannot be placed relative to a sibling, so a routine type is silently
            // ignored on this path.
            if (type.Equals(typeof(IRoutine)))
            {
                return; //should not have this in an IF or WHILE or child statement 
            }

            Type classType = typeof(JobMapViewModel);
            Type[] paramTypes = {typeof(IkbJobMapCommand), typeof(bool)};
            // GetMethod picks the generic overload by its parameter types; the generic method is
            // made concrete only after a sibling has been found.
            MethodInfo mInfoGeneric = classType.GetMethod("AddCommandNode", paramTypes);
            IkbJobMapCommand sibling = root.CurrentCommand;
            // With no current command, the first child of the first root is used, or the root
            // itself when it has no children.
            if (sibling == null)
                sibling = root.RootCommands[0].Children.Count > 0 ? root.RootCommands[0].Children[0] : root.RootCommands[0];

            // A root command cannot take siblings, so the target moves to its first child when
            // before is set, or to its last child otherwise. For example, with three children and
            // before false, index 2 is used.
            if (sibling.Parent == null) //RootCommands
            {
                if (sibling.Children.Count > 0)
                    sibling = sibling.Children[before ? 0 : sibling.Children.Count - 1];
            }
            if (sibling == null)
            {
                JobMapsViewModel.GlobalJobMaps.Msg.PrintErrMsg("ERR_UNEXPECTED_ERROR", "no current command found");
                return;
            }
            MethodInfo mInfo = mInfoGeneric.MakeGenericMethod(type);
            // Invoke returns the new statement, boxed as object.
            object addedStatement = mInfo.Invoke(root, new object[] { sibling, before });


            if (addedStatement is IStatement)
            {
                IkbJobMapCommand cmd = root.GetJobmapCommand(addedStatement as IStatement);
                if (cmd != null && cmd.CanHaveChildren)
                {
                    // Only container statements become current, so a plain statement leaves the
                    // insertion point where it was.
                    root.CurrentCommand = root.GetJobmapCommand(addedStatement as IStatement);
                }
            }

        }

        /// <summary>
        /// Adds the statement inside the current command, by index, using
        /// AddCommandNode(IkbJobMapCommand, int).
        /// </summary>
        private void AddStatementChild(string statementType, bool first)
        {
            if (String.Equals("ignore", statementType, StringComparison.InvariantCultureIgnoreCase))
                return;

            JobMapViewModel root = JobMapsViewModel.GlobalJobMaps.CurrentJobMap as JobMapViewModel;
            if (root == null)
                return;

            Type type = Type.GetType(statementType);
            if (type == null)
            {
                JobMapsViewModel.GlobalJobMaps.Msg.PrintErrMsg("ERR_UNEXPECTED_ERROR", "Statement type not found in loadstatementaction");
                return;
            }
            if (type.Equals(typeof(IRoutine)))
            {
                return; //should not have this in a child statement 
            }

            Type classType = typeof(JobMapViewModel);
            Type[] paramTypes = { typeof(IkbJobMapCommand), typeof(int) };
            MethodInfo mInfoGeneric = classType.GetMethod("AddCommandNode", paramTypes);

            IkbJobMapCommand parent = root.CurrentCommand;

            // No current command, or one that cannot contain children, ends the call without a
            // message.
            if (parent == null || !parent.CanHaveChildren)
            {
                // we only allow adding a child-statement to a statement that can have children!
                return;
            }

            IkbJobMapCommand parentScope = parent;
            int index = 0;
            // first false appends: with four existing children the index is 4, one past the last
            // child.
            if (!first)
            {
                index = parentScope.Children.Count;
            }

            if (parentScope == null)
            {
                JobMapsViewModel.GlobalJobMaps.Msg.PrintErrMsg("ERR_UNEXPECTED_ERROR", "Parentscope not found in loadstatementaction");
                return;
            }

            MethodInfo mInfo = mInfoGeneric.MakeGenericMethod(type);
            object addedStatement = mInfo.Invoke(root, new object[] { parentScope, index });


            if (addedStatement is IStatement)
            {
                IkbJobMapCommand cmd = root.GetJobmapCommand(addedStatement as IStatement);
                if (cmd != null && cmd.CanHaveChildren)
                {
                    root.CurrentCommand = root.GetJobmapCommand(addedStatement as IStatement);
                }
            }

        }


        /// <summary>
        /// Adds a statement with no position, or a named routine. This is the only helper that
        /// catches exceptions; it reports the message and stack trace through the job maps message
        /// service.
        /// </summary>
        private void AddStatement(string statementType, string name)
        {
            try
            {
                if (String.Equals("ignore", statementType, StringComparison.InvariantCultureIgnoreCase))
                    return;

                JobMapViewModel root = JobMapsViewModel.GlobalJobMaps.CurrentJobMap as JobMapViewModel;
                if (root == null)
                    return;

                // When the name cannot be resolved, GetType returns null and the call on the next
                // line throws, which ends up in the catch below.
                Type type = Type.GetType(statementType);
                if (type.Equals(typeof(IRoutine)))
                {
                    // Routines are added by name through AddRoutineNode instead of the generic
                    // path.
                    root.AddRoutineNode(name);
                    return;
                }

                Type classType = typeof(JobMapViewModel);
              
                // Type.EmptyTypes selects the parameterless generic overload; the new statement it
                // returns is not made current here.
                MethodInfo mInfoGeneric = classType.GetMethod("AddCommandNode", Type.EmptyTypes);
              
                MethodInfo mInfo = mInfoGeneric.MakeGenericMethod(type);
                object addedStatement = mInfo.Invoke(root, null);
            }
            catch (Exception ex)
            {
                JobMapsViewModel.GlobalJobMaps.Msg.PrintErrMsg("ERR_UNEXPECTED_ERROR",ex.Message + " (" + ex.StackTrace + ")");
            }
        }
    }
}
