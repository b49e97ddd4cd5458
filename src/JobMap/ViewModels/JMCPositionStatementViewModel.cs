using System;
using System.Collections.Generic;
using NordaVio.Applications.Interfaces;
using VisualComponents.Create3D;

namespace NordaVio.Applications.JobMap.ViewModels
{
    /// <summary>
    /// Motion statement of the robot program that carries a job map command.
    /// Its positions are position frames of the program; base, tool and external TCP are properties of the statement.
    /// </summary>
    public abstract class JMCPositionStatementViewModel : CustomStatementBase, IPositionStatement, IJobMapCommandStatement
    {
        protected IkbJobMapCommand m_JobMapCommand;
        private readonly List<IPositionFrame> m_Positions = new List<IPositionFrame>();

        protected JMCPositionStatementViewModel()
        {
            IProperty prop = CreateProperty(typeof(IRobotFrame), PropertyConstraintType.Unconstrained);
            prop.Name = "Base";
            prop = CreateProperty(typeof(IRobotFrame), PropertyConstraintType.Unconstrained);
            prop.Name = "Tool";
            prop = CreateProperty(typeof(bool), PropertyConstraintType.Unconstrained);
            prop.Name = "ExternalTCP";
            prop.Value = false;
        }

        public IkbJobMapCommand JobMapCommand
        {
            get { return m_JobMapCommand; }
        }

        public IList<IPositionFrame> Positions
        {
            get { return m_Positions; }
        }

        public IRobotFrame Base
        {
            get { return GetProperty("Base")?.Value as IRobotFrame; }
        }

        public IRobotFrame Tool
        {
            get { return GetProperty("Tool")?.Value as IRobotFrame; }
        }

        /// <summary>
        /// The statement is part of a program
        /// </summary>
        public bool IsValid
        {
            get { return ParentScope != null; }
        }

        public void AddPositionFromProgram(IPositionFrame position)
        {
            if (position != null && !m_Positions.Contains(position))
            {
                m_Positions.Add(position);
            }
        }

        public void DeletePosition(IPositionFrame position)
        {
            m_Positions.Remove(position);
        }

        /// <summary>
        /// Raised when the lines drawn through the positions of the statement must be drawn again
        /// </summary>
        public event EventHandler LinePositionsChanged;

        public void RaiseLinePositionsChanged()
        {
            LinePositionsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The command runs the statement in the simulation
        /// </summary>
        public override void Execute(IExecutor executor)
        {
            if (m_JobMapCommand == null || executor == null)
            {
                base.Execute(executor);
                return;
            }
            m_JobMapCommand.ProcessSimulationNode(executor);
        }
    }
}
