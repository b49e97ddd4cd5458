/*
 * Exercises job map logic without a view: naming new routines, and walking and searching a
 * hand-built command tree in execution order. It also covers how RobotExecutor marks the running
 * command or row as executing and then clears the mark.
 */
using NordaVio.Applications.Interfaces;
using NordaVio.Applications.JobMap;
using NordaVio.Applications.JobMap.JobMapCommands;
using VisualComponents.Create3D;
using Xunit;

namespace NordaVio.Applications.Tests
{
    public class JobMapTests
    {
        [Fact]
        public void UniqueRoutineName_CountsUpPastUsedNames()
        {
            var program = new Program();
            program.AddRoutine("Weld");
            program.AddRoutine("Weld2");

            // A free name comes back unchanged. "Weld2" is taken, so its number counts on to 3.
            // "WELD" clashes with "Weld" regardless of case and gets suffix 1, keeping the given
            // case.
            Assert.Equal("Pick", RoutineWrapperCmd.UniqueRoutineName("Pick", program));
            Assert.Equal("Weld3", RoutineWrapperCmd.UniqueRoutineName("Weld2", program));
            Assert.Equal("WELD1", RoutineWrapperCmd.UniqueRoutineName("WELD", program)); // KRL names ignore case
        }

        // routine { then, fold { a, b }, c }: the walk order and the searches stay inside the routine
        [Fact]
        public void TreeSearches_FollowTheExecutionOrder()
        {
            // No job map is attached, and Add links each parent and child by hand.
            IkbJobMapCommand routine = new DummyCmd(null);
            IkbJobMapCommand then = Add(routine, new IfThenDummyCmd(null, new IfStatement(), null));
            IkbJobMapCommand fold = Add(routine, new DummyCmd(null));
            IkbJobMapCommand a = Add(fold, new DummyCmd(null));
            IkbJobMapCommand b = Add(fold, new DummyCmd(null));
            IkbJobMapCommand c = Add(routine, new DummyCmd(null));

            var info = eSimulationInfo.eSIMINFO_NOWAIT;
            IkbJobMapCommand next = routine;
            var order = new System.Collections.Generic.List<IkbJobMapCommand>();
            // Each call moves one step depth-first, parent before children. The call returns false
            // after c because the walk does not leave routine.
            while (JobMapViewModel.FindNextCommand(next, out next, ref info))
            {
                order.Add(next);
            }
            Assert.Equal(new[] { then, fold, a, b, c }, order);

            info = eSimulationInfo.eSIMINFO_SKIPCHILDREN;
            // SKIPCHILDREN from fold passes over a and b to c, and the call resets the flags to 0.
            Assert.True(JobMapViewModel.FindNextCommand(fold, out next, ref info));
            Assert.Same(c, next);
            Assert.Equal((eSimulationInfo)0, info);

            Assert.Same(then, JobMapViewModel.SearchPrevCommandByType(c, typeof(IfThenDummyCmd)));
            // The search includes the start command, so b matches its own type. Nothing comes
            // before routine, which gives null.
            Assert.Same(b, JobMapViewModel.SearchPrevCommandByType(b, typeof(DummyCmd)));
            Assert.Null(JobMapViewModel.SearchPrevCommandByType(routine, typeof(IfThenDummyCmd)));
            Assert.Same(then, JobMapViewModel.GetPreviousSibling(fold));
            Assert.Null(JobMapViewModel.GetNextSibling(c));
        }

        // the executor runs the statement of a command: the command is the executing one until the statement is done
        [Fact]
        public void RunningStatementMarksItsCommandExecutingUntilExecuted()
        {
            var jm = new JobMapViewModel(null, null);
            var program = new Program();
            var executor = new RobotExecutor(null, program);
            var cmd = program.MainRoutine.AddStatement<UnknownJMCStatement>().UnknownCmd;
            cmd.Initialize(jm);
            jm.RegisterCommand(cmd);
            var executing = new System.Collections.Generic.List<IkbJobMapCommand>();
            cmd.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "IsExecuting")
                {
                    // CurrentExecutingCommand is read at each change: cmd when the flag goes on,
                    // and null once the statement is done.
                    executing.Add(jm.CurrentExecutingCommand);
                }
            };

            executor.Run();

            Assert.Equal(new IkbJobMapCommand[] { cmd, null }, executing);
            Assert.False(executor.IsRunning);
        }

        // a program shown as an RSL map runs to its end; each row is marked while its own statement runs
        [Fact]
        public void RslMapRunsToItsEndMarkingEachRowWhileItsStatementRuns()
        {
            // Caliburn.Micro's default GetInstance throws when no container is set up. Returning
            // null for any type and key lets the wrappers be built without one.
            Caliburn.Micro.IoC.GetInstance = (type, key) => null;
            var program = new Program();
            var executor = new RobotExecutor(null, program);
            program.MainRoutine.AddStatement<IPrintStatement>();
            program.MainRoutine.AddStatement<IPrintStatement>();
            var routine = new RslRoutineWrapper(program.MainRoutine, null);
            var marks = new System.Collections.Generic.List<string>();
            // RslRoutineWrapper gives one RslStatementWrapper row per statement, which makes two
            // rows here.
            foreach (RslStatementWrapper row in routine.Children)
            {
                row.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == "IsExecuting")
                    {
                        marks.Add(routine.Children.IndexOf(row) + ":" + row.IsExecuting);
                    }
                };
            }

            executor.Run();

            // Row 0 is cleared before row 1 is set, so only one row is marked at a time.
            Assert.Equal(new[] { "0:True", "0:False", "1:True", "1:False" }, marks);
            Assert.False(executor.IsRunning);
        }

        private static IkbJobMapCommand Add(IkbJobMapCommand parent, IkbJobMapCommand child)
        {
            // Both directions are set because the sibling lookups go through the parent's Children
            // list.
            child.Parent = parent;
            parent.Children.Add(child);
            return child;
        }
    }
}
