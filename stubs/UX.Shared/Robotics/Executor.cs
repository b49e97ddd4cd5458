// Stand-in for the host API (VisualComponents.Create3D): the executor behaviour that runs a robot program.
// Plain in-memory class: Run() starts the main routine; each statement's Execute(executor) ends by calling
// Continue() (at once or later, e.g. from a simulation update), which runs the next statement. JumpToScope pushes a
// scope whose statements run next; when they are done, the enclosing scope goes on.
using System;
using System.Collections.Generic;

namespace VisualComponents.Create3D
{
    public interface IStatementExecutor
    {
        void Continue();
        void JumpToScope(IStatementScope scope);
    }

    public interface IExecutor : IStatementExecutor
    {
        IStatement CurrentStatement { get; }
        void NotifyStatementExecutedEx(IStatement statement);
        event EventHandler<StatementExecutedEventArgs> StatementExecuted;
    }

    public interface IRobotExecutor : IExecutor, IBehavior
    {
        IProgram Program { get; }
        IServoController Controller { get; }
        IRrsRobotController RrsRobotController { get; }
    }

    /// <summary>The older executor kind (a robot with only this one needs conversion).</summary>
    public interface IRslExecutor : IBehavior { }

    public class RobotExecutor : Behavior, IRobotExecutor
    {
        private class Frame
        {
            public IList<IStatement> Statements;
            public int Index;
        }

        private readonly Stack<Frame> m_Frames = new Stack<Frame>();
        private bool m_InStep;
        private bool m_ContinueRequested;

        public RobotExecutor(IServoController controller, Program program, IRrsRobotController rrsRobotController = null)
            : base("Executor")
        {
            Controller = controller;
            Program = program;
            RrsRobotController = rrsRobotController;
            if (program != null)
            {
                program.Executor = this;
            }
        }

        public IProgram Program { get; }
        public IServoController Controller { get; }
        public IRrsRobotController RrsRobotController { get; set; }
        public IStatement CurrentStatement { get; private set; }

        /// <summary>True from Run() until the program has ended or halted.</summary>
        public bool IsRunning { get; private set; }

        public event EventHandler<StatementExecutedEventArgs> StatementExecuted;

        /// <summary>Runs the program from the first statement of the main routine.</summary>
        public void Run()
        {
            m_Frames.Clear();
            CurrentStatement = null;
            IsRunning = true;
            m_Frames.Push(new Frame { Statements = Program.MainRoutine.Statements });
            Step();
        }

        /// <summary>Runs the program when the simulation starts (unless it is running already) and halts it on reset.</summary>
        public void Follow(Simulation simulation)
        {
            simulation.SimulationStarted += (s, e) =>
            {
                if (!IsRunning)
                {
                    Run();
                }
            };
            simulation.SimulationReset += (s, e) => Halt();
        }

        /// <summary>Stops the program run (no further statement runs).</summary>
        public void Halt()
        {
            m_Frames.Clear();
            CurrentStatement = null;
            IsRunning = false;
        }

        /// <summary>Runs the current statement again once the scope pushed after this call is done (loops).</summary>
        internal void Repeat()
        {
            if (m_Frames.Count > 0 && m_Frames.Peek().Index > 0)
            {
                m_Frames.Peek().Index--;
            }
        }

        public void JumpToScope(IStatementScope scope)
        {
            if (scope != null)
            {
                m_Frames.Push(new Frame { Statements = scope.Statements });
            }
        }

        /// <summary>The current statement is done: reports it (unless it reports itself) and runs the next one.</summary>
        public void Continue()
        {
            if (!IsRunning)
            {
                return;
            }
            IStatement done = CurrentStatement;
            if (done != null && !done.ControlExecutedExEvent)
            {
                NotifyStatementExecutedEx(done);
            }
            if (m_InStep)
            {
                m_ContinueRequested = true;
                return;
            }
            Step();
        }

        public void NotifyStatementExecutedEx(IStatement statement)
        {
            StatementExecuted?.Invoke(this, new StatementExecutedEventArgs(this, statement));
        }

        // runs statements until one does not continue at once, or the program ends
        private void Step()
        {
            while (IsRunning)
            {
                while (m_Frames.Count > 0 && m_Frames.Peek().Index >= m_Frames.Peek().Statements.Count)
                {
                    m_Frames.Pop();
                }
                if (m_Frames.Count == 0)
                {
                    CurrentStatement = null;
                    IsRunning = false;
                    return;
                }
                Frame frame = m_Frames.Peek();
                IStatement statement = frame.Statements[frame.Index++];
                CurrentStatement = statement;
                m_ContinueRequested = false;
                m_InStep = true;
                try
                {
                    ((StatementBase)statement).Run(this, false);
                }
                finally
                {
                    m_InStep = false;
                }
                if (!m_ContinueRequested)
                {
                    return;
                }
            }
        }
    }
}
