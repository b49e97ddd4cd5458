/*
 * Bundles collision-detector setup actions into named commands that a job map view can query and
 * run. CollisionDetectorCreatorCommandBase holds a name plus two delegates, one that performs the
 * setup and one that reports whether it is possible, and looks up its tooltip text by name.
 * CollisionDetectorCreators is composed through MEF and exports twelve such commands under the
 * same contract type. Each command's delegates build a fresh Collisions object around the
 * JobMapViewModel passed in and call the matching setup or can-setup method on it.
 */
using System;
using Caliburn.Micro;
using NordaVio.Applications.JobMap;
using System.ComponentModel.Composition;
using NordaVio.Applications.Services;


namespace NordaVio.Applications.Helpers
{
    // Datatypes
    public class CollisionDetectorCreatorCommandBase
    {
        /// <summary>
        /// May be null, in which case Create silently does nothing.
        /// </summary>
        Action<JobMapViewModel> m_Create;
        /// <summary>
        /// May be null, in which case CanCreate reports false rather than throwing.
        /// </summary>
        Predicate<JobMapViewModel> m_CanCreate;

        /// <summary>
        /// Serves as both the display name and the suffix of the tooltip lookup key, so it must not
        /// be null when ToolTip is read.
        /// </summary>
        string m_Name;

        /// <summary>
        /// Stores the arguments without validation; null delegates are tolerated later, but a null
        /// name is not.
        /// </summary>
        public CollisionDetectorCreatorCommandBase(string name, Action<JobMapViewModel> create, Predicate<JobMapViewModel> canCreate)
        {
            m_Name = name;
            m_Create = create;
            m_CanCreate = canCreate;
        }
        public string Name
        {
            get { return m_Name; }
        }

        /// <summary>
        /// Does not consult CanCreate first, so a caller that wants the guard must check it before
        /// calling.
        /// </summary>
        public void Create(JobMapViewModel jobmap)
        {
            if (m_Create != null)
                m_Create(jobmap);
        }

        public bool CanCreate(JobMapViewModel jobmap)
        {
            // With no predicate the command counts as unavailable; otherwise the predicate's
            // answer for this job map is returned unchanged.
            return m_CanCreate != null ? m_CanCreate(jobmap) : false;
        }

        public string ToolTip
        {
            get
            {
                // The language database is resolved from the Caliburn IoC container on every read,
                // so the container must be configured before any tooltip is shown.
                var lng = IoC.Get<ILanguageDatabase>();
                // For the name "RobotTool" the key becomes "TT_COLCREATOR_ROBOTTOOL"; the name is
                // upper-cased with the invariant culture so the key does not depend on the user's
                // locale.
                return lng.GetStr("TT_COLCREATOR_" + m_Name.ToUpperInvariant());
            }
        }


    }

    /// <summary>
    /// Exporting the class lets MEF compose it, and each property below adds one more export of the
    /// command type to the container.
    /// </summary>
    [Export]
    public class CollisionDetectorCreators
    {
        [Export]
        public CollisionDetectorCreatorCommandBase RobotTool
        {
            get
            {
                // Each read of the property builds a new command, and each delegate call builds
                // its own Collisions, so no state carries over from a CanCreate check to the
                // Create that follows it.
                return new CollisionDetectorCreatorCommandBase("RobotTool",
                    (jobmap) => new Collisions(jobmap).CollSetupRobotTool(),
                    (jobmap) => new Collisions(jobmap).CollCanSetupRobotTool()
                    );

            }
        }

        [Export]
        public CollisionDetectorCreatorCommandBase RobotPart
        {
            get
            {
                return new CollisionDetectorCreatorCommandBase("RobotPart",
                    (jobmap) => new Collisions(jobmap).CollSetupRobotPart(),
                    (jobmap) => new Collisions(jobmap).CollCanSetupRobotPart()
                    );

            }
        }

        [Export]
        public CollisionDetectorCreatorCommandBase PartRobot
        {
            get
            {
                return new CollisionDetectorCreatorCommandBase("PartRobot",
                    (jobmap) => new Collisions(jobmap).CollSetupPartRobot(),
                    (jobmap) => new Collisions(jobmap).CollCanSetupPartRobot()
                    );

            }
        }

        [Export]
        public CollisionDetectorCreatorCommandBase PartTool
        {
            get
            {
                return new CollisionDetectorCreatorCommandBase("PartTool",
                    (jobmap) => new Collisions(jobmap).CollSetupPartTool(),
                    (jobmap) => new Collisions(jobmap).CollCanSetupPartTool()
                    );

            }
        }

        [Export]
        public CollisionDetectorCreatorCommandBase PTCRobot
        {
            get
            {
                // Same pattern as the commands above: the name string must match the tooltip key
                // suffix in the language database.
                return new CollisionDetectorCreatorCommandBase("PTCRobot",
                    (jobmap) => new Collisions(jobmap).CollSetupPTCRobot(),
                    (jobmap) => new Collisions(jobmap).CollCanSetupPTCRobot()
                    );

            }
        }

        [Export]
        public CollisionDetectorCreatorCommandBase PTCTool
        {
            get
            {
                return new CollisionDetectorCreatorCommandBase("PTCTool",
                    (jobmap) => new Collisions(jobmap).CollSetupPTCTool(),
                    (jobmap) => new Collisions(jobmap).CollCanSetupPTCTool()
                    );

            }
        }


        [Export]
        public CollisionDetectorCreatorCommandBase EnvRobot
        {
            get
            {
                // Each environment command pairs a setup call with its own can-setup check on a
                // separate Collisions instance.
                return new CollisionDetectorCreatorCommandBase("EnvRobot",
                    (jobmap) => new Collisions(jobmap).CollSetupEnvRobot(),
                    (jobmap) => new Collisions(jobmap).CollCanSetupEnvRobot()
                    );

            }
        }

        [Export]
        public CollisionDetectorCreatorCommandBase EnvTool
        {
            get
            {
                return new CollisionDetectorCreatorCommandBase("EnvTool",
                    (jobmap) => new Collisions(jobmap).CollSetupEnvTool(),
                    (jobmap) => new Collisions(jobmap).CollCanSetupEnvTool()
                    );

            }
        }

        [Export]
        public CollisionDetectorCreatorCommandBase EnvPart
        {
            get
            {
                return new CollisionDetectorCreatorCommandBase("EnvPart",
                    (jobmap) => new Collisions(jobmap).CollSetupEnvPart(),
                    (jobmap) => new Collisions(jobmap).CollCanSetupEnvPart()
                    );

            }
        }

        [Export]
        public CollisionDetectorCreatorCommandBase KLAxisRobot
        {
            get
            {
                // The KLAxis commands follow the same pattern, one per target: robot, tool and
                // part.
                return new CollisionDetectorCreatorCommandBase("KLAxisRobot",
                    (jobmap) => new Collisions(jobmap).CollSetupKLAxisRobot(),
                    (jobmap) => new Collisions(jobmap).CollCanSetupKLAxisRobot()
                    );

            }
        }

        [Export]
        public CollisionDetectorCreatorCommandBase KLAxisTool
        {
            get
            {
                return new CollisionDetectorCreatorCommandBase("KLAxisTool",
                    (jobmap) => new Collisions(jobmap).CollSetupKLAxisTool(),
                    (jobmap) => new Collisions(jobmap).CollCanSetupKLAxisTool()
                    );

            }
        }

        [Export]
        public CollisionDetectorCreatorCommandBase KLAxisPart
        {
            get
            {
                // Last of the twelve exports, and the only registration point, so a new detector
                // kind needs another exported property here.
                return new CollisionDetectorCreatorCommandBase("KLAxisPart",
                    (jobmap) => new Collisions(jobmap).CollSetupKLAxisPart(),
                    (jobmap) => new Collisions(jobmap).CollCanSetupKLAxisPart()
                    );

            }
        }

    }

  
}
