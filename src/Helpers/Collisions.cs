/*
 * Builds and runs collision detectors for a robot cell in the simulation world. Cell components
 * are found by their token strings and paired into detectors named after the robot. The CDAdd
 * helpers fill each detector's node lists A and B, adding robot dress packages and excluding some
 * robot nodes. setupLists picks detectors by name into m_ActiveCollisionDetectors, which Detect
 * and initClosest walk in order, and initClosest's result can be passed to the tolerance overload
 * of Detect. setEnvBoxes records environment box visibility in two parallel lists, and
 * ResetEnvBoxes restores it, so the two are used as a pair.
 */
using NordaVio.Applications.Foundation;
using NordaVio.Applications.JobMap;
using NordaVio.Applications.Properties;
using NordaVio.Applications.ViewModels;
using VisualComponents.Create3D;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace NordaVio.Applications.Helpers
{
    public class Collisions
    {
        #region Fields

        /// <summary>
        /// Supplies the robot view model, whose Name prefixes every detector name, and the message
        /// and render services.
        /// </summary>
        public JobMapViewModel m_Jobmap;
        /// <summary>
        /// Simulation application taken from the job map in the constructor; all world, component
        /// and layout item lookups go through it.
        /// </summary>
        public IApplication m_LandaliaSim;

        /// <summary>
        /// Detectors tested by Detect and initClosest, in list order; the first detector that
        /// reports a collision ends a Detect call, so order decides which one is reported.
        /// </summary>
        public List<ICollisionDetector> m_ActiveCollisionDetectors;
        public ICollisionRecord CollInfo;

        /// <summary>
        /// Suffixes appended to the robot name after an underscore to form detector names, e.g.
        /// "&lt;robot&gt;_RobotTool"; the setup methods look up existing detectors by these full
        /// names.
        /// </summary>
        public const string C_ROBOTTOOL = "RobotTool";
        public const string C_ROBOTPART = "RobotPart";
        public const string C_PARTROBOT = "PartRobot";
        public const string C_PARTTOOL = "PartTool";
        public const string C_PTCROBOT = "PTCRobot";
        public const string C_PTCTOOL = "PTCTool";
        public const string C_ENVROBOT = "EnvRobot";
        public const string C_ENVTOOL = "EnvTool";
        public const string C_ENVPART = "EnvPart";
        public const string C_KLROBOT = "KLAxisRobot";
        public const string C_KLTOOL = "KLAxisTool";
        public const string C_KLPART = "KLAxisPart";

#endregion
#region Fields
        /// <summary>
        /// Environment boxes whose visibility setEnvBoxes recorded; index i here matches index i in
        /// m_envBoxVisible, and the two lists are always replaced together.
        /// </summary>
        public List<ISimComponent> m_EnvBoxes;
        /// <summary>
        /// Visibility each box had before setEnvBoxes possibly forced it on; ResetEnvBoxes writes
        /// these values back.
        /// </summary>
        public List<bool> m_envBoxVisible;

#endregion
#region Constructor
        public Collisions(JobMapViewModel mJobmap)
        {
            m_Jobmap = mJobmap;
            m_LandaliaSim = m_Jobmap.JobMaps.LANDALIASim;
            // ClearLists also runs ResetEnvBoxes, which creates the env box lists on this first
            // call; setEnvBoxes adds to them without a null check, so this must happen before it.
            ClearLists();

        }

        #endregion
        #region Properties

        /// <summary>
        /// Rebuilt from the world's layout items on every read, so it reflects detectors created
        /// since the last call; each setup method reads it once through
        /// AvailableCollisionDetectorNames.
        /// </summary>
        public List<ICollisionDetector> AvailableCollisionDetectors
        {
            get { return m_LandaliaSim.World.LayoutItems.Where(item => item is ICollisionDetector).Cast<ICollisionDetector>().ToList(); }
        }

        public List<string> AvailableCollisionDetectorNames
        {
            get { return AvailableCollisionDetectors.Select(cd => cd.Name).ToList(); }
        }

        /// <summary>
        /// Uses the detectors' own IsActive flag in the world and is unrelated to
        /// m_ActiveCollisionDetectors.
        /// </summary>
        public List<ICollisionDetector> InteractiveActiveCollisionDetectors
        {
            get { return m_LandaliaSim.World.LayoutItems.Where(item => item is ICollisionDetector && ((ICollisionDetector)item).IsActive).Cast<ICollisionDetector>().ToList(); }
        }
#endregion
#region Functions
        public void UseCollisionDetector(ICollisionDetector cd)
        {
            // The Contains guard keeps the list free of duplicates, so Detect never tests the same
            // detector twice in one pass.
            if (!m_ActiveCollisionDetectors.Contains(cd))
            {
                m_ActiveCollisionDetectors.Add(cd);
            }
        }
        public void DonotUseCollisionDetector(ICollisionDetector cd)
        {
            if (m_ActiveCollisionDetectors.Contains(cd))
            {
                m_ActiveCollisionDetectors.Remove(cd);
            }
        }
        public void ClearLists()
        {
            m_ActiveCollisionDetectors = new List<ICollisionDetector>();
            ResetEnvBoxes();
        }
        /// <summary>
        /// Replaces the active set with the available detectors whose names appear in the list;
        /// names that match no detector are ignored, and the resulting order follows the world's
        /// layout item order, not the order of the names given.
        /// </summary>
        public void setupLists(List<string> activeCollisiondetectornames, Boolean ForceEnvironmentOn = false)
        {
            m_ActiveCollisionDetectors = new List<ICollisionDetector>();
            foreach (ICollisionDetector ac in AvailableCollisionDetectors)
                if (activeCollisiondetectornames.Contains(ac.Name))
                    m_ActiveCollisionDetectors.Add(ac);
            // Resetting first restores any visibility a previous call forced on; otherwise
            // setEnvBoxes would record the forced true values as the originals and the next reset
            // could not undo them.
            ResetEnvBoxes();
            setEnvBoxes(ForceEnvironmentOn);
        }

        /// <summary>
        /// Returns true with the first record of the first active detector that finds a collision,
        /// and false with a null record when none does or the active list is empty.
        /// </summary>
        public bool Detect(Boolean bshowCollision, out ICollisionRecord cr)
        {
            cr = null;
            foreach (ICollisionDetector cd in m_ActiveCollisionDetectors)
            {
                // Resets both settings before each test because the tolerance overload leaves
                // detectors in minimum distance mode with a tolerance set.
                cd.MinimumDistance = false;
                cd.Tolerance = 0;
                var colrecords = cd.TestOneCollision();
                if (colrecords.Count > 0)
                {
                    cr = colrecords.First();
                    ShowCollision(cr, bshowCollision, cd.Name);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Every active detector must be a key in tolerancedic, or the dictionary indexer throws;
        /// the dictionary from initClosest meets this while the active list is unchanged.
        /// </summary>
        public bool Detect(Boolean bshowCollision, out ICollisionRecord cr, Dictionary<ICollisionDetector, double> tolerancedic)
        {
            cr = null;
            foreach (ICollisionDetector cd in m_ActiveCollisionDetectors)
            {
                double t = tolerancedic[cd];
                // A positive value puts the detector in minimum distance mode with that tolerance,
                // e.g. 5 gives MinimumDistance true and Tolerance 5; zero or a negative value
                // falls back to a plain contact test with Tolerance 0.
                if (t > 0)
                {
                    cd.MinimumDistance = true;
                    cd.Tolerance = tolerancedic[cd];
                }
                else
                {
                    cd.MinimumDistance = false;
                    cd.Tolerance = 0;
                }

                var colrecords = cd.TestOneCollision();
                if (colrecords.Count > 0)
                {
                    cr = colrecords.First();
                    ShowCollision(cr, bshowCollision, cd.Name);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Maps each active detector to the smallest gap its records report, capped at 100;
        /// bshowCollision is not read here.
        /// </summary>
        public Dictionary<ICollisionDetector, double> initClosest(Boolean bshowCollision)
        {
            Dictionary<ICollisionDetector, double> dic = new Dictionary<ICollisionDetector, double>();
            foreach (ICollisionDetector cd in m_ActiveCollisionDetectors)
            {
                
                // The same 100 is passed as the search limit and used as the starting minimum, so
                // no value above 100 can be stored.
                var colrecords = cd.TestMinimumDistance(100);
                if (colrecords.Count > 0)
                {
                    double dmin = 100;
                    foreach (ICollisionRecord collisionRecord in colrecords)
                    {
                        // The gap is the length of the vector between the record's two points;
                        // e.g. records with gaps 12.5 and 40 store 12.5, and a detector with no
                        // records stores 100.
                        double d = (collisionRecord.PointA - collisionRecord.PointB).Length;
                        dmin = Math.Min(d, dmin);                                                        
                    }
                    dic.Add(cd, dmin);
                }
                else
                {
                    dic.Add(cd, 100);
                }
            }
            return dic;

        }


        /// <summary>
        /// Creates nine of the twelve detector kinds; the RobotPart, EnvPart and KLAxisPart setups
        /// are separate methods that this one does not call.
        /// </summary>
        public void SetupListsShared()
        {
            CollSetupRobotTool();
            CollSetupPartRobot();
            CollSetupPartTool();
            CollSetupPTCRobot();
            CollSetupPTCTool();
            CollSetupEnvRobot();
            CollSetupEnvTool();
            CollSetupKLAxisRobot();
            CollSetupKLAxisTool();
        }

        public void CollSetupRobotTool()
        {
            // Skips creation when a detector with this name already exists, so repeated calls do
            // not create duplicates.
            if (!AvailableCollisionDetectorNames.Contains(m_Jobmap.Robot.Name + "_" + C_ROBOTTOOL))
            {
                ISimComponent robot = GetRobot();
                ISimComponent tool = GetTool();
                if ((robot != null) && (tool != null))
                {
                    ICollisionDetector cd1 = m_LandaliaSim.World.CreateLayoutItem<ICollisionDetector>(m_Jobmap.Robot.Name + "_" + C_ROBOTTOOL);
                    // The robot goes in list A with link 6, link 5 and the mount plate excluded,
                    // and the tool goes in list B.
                    CDAddRobot(robot, eColList.ListA, cd1, false, false, true);
                    CDAddComponent(tool, eColList.ListB, cd1);
                }
            }
        }

        /// <summary>
        /// Each CollCanSetup method checks only that the needed components exist, with the same
        /// tests as its setup method, but not whether the detector already exists.
        /// </summary>
        public bool CollCanSetupRobotTool()
        {
            return ((GetRobot() != null) && (GetTool() != null));
        }

        public void CollSetupRobotPart()
        {
            if (!AvailableCollisionDetectorNames.Contains(m_Jobmap.Robot.Name + "_" + C_ROBOTPART))
            {
                ISimComponent robot = GetRobot();
                ISimComponent part = GetPart();
                if ((robot != null) && (part != null))
                {
                    ICollisionDetector cd1 = m_LandaliaSim.World.CreateLayoutItem<ICollisionDetector>(m_Jobmap.Robot.Name + "_" + C_ROBOTPART);
                    CDAddRobot(robot, eColList.ListA, cd1, false, false, true);
                    CDAddComponent(part, eColList.ListB, cd1);
                }
            }
        }

        public bool CollCanSetupRobotPart()
        {
            return ((GetRobot() != null) && (GetPart() != null));
        }

        public void CollSetupPartRobot()
        {
            if (!AvailableCollisionDetectorNames.Contains(m_Jobmap.Robot.Name + "_" + C_PARTROBOT))
            {
                ISimComponent robot = GetRobot();
                ISimComponent part = GetPart();
                if ((robot != null) && (part != null))
                {
                    ICollisionDetector cd1 = m_LandaliaSim.World.CreateLayoutItem<ICollisionDetector>(m_Jobmap.Robot.Name + "_" + C_PARTROBOT);
                    // Here the robot is in list B with its dress packages added, and the part is
                    // in list A.
                    CDAddRobot(robot, eColList.ListB, cd1, true, false, false);
                    CDAddComponent(part, eColList.ListA, cd1);
                }
            }
        }

        public bool CollCanSetupPartRobot()
        {
            return ((GetRobot() != null) && (GetPart() != null));
        }

        public void CollSetupPartTool()
        {
            if (!AvailableCollisionDetectorNames.Contains(m_Jobmap.Robot.Name + "_" + C_PARTTOOL))
            {
                ISimComponent part = GetPart();
                ISimComponent tool = GetTool();
                if ((tool != null) && (part != null))
                {
                    ICollisionDetector cd1 = m_LandaliaSim.World.CreateLayoutItem<ICollisionDetector>(m_Jobmap.Robot.Name + "_" + C_PARTTOOL);
                    CDAddComponent(part, eColList.ListA, cd1);
                    CDAddComponent(tool, eColList.ListB, cd1);
                }
            }
        }

        public bool CollCanSetupPartTool()
        {
            return ((GetTool() != null) && (GetPart() != null));
        }

        public void CollSetupPTCRobot()
        {
            if (!AvailableCollisionDetectorNames.Contains(m_Jobmap.Robot.Name + "_" + C_PTCROBOT))
            {
                ISimComponent robot = GetRobot();
                ISimComponent table = GetTable();
                ISimComponent clamps = GetClamps();
                ISimComponent turntable = GetTurnTable();
                // Needs the robot and at least one of table, clamps or turntable; missing ones are
                // passed on as null and CDAddComponent skips them, e.g. with only clamps present
                // list A holds just the clamps.
                if ((robot != null) && ((table != null) || ((clamps != null)||(turntable!=null))))
                {
                    ICollisionDetector cd1 = m_LandaliaSim.World.CreateLayoutItem<ICollisionDetector>(m_Jobmap.Robot.Name + "_" + C_PTCROBOT);
                    CDAddComponent(table, eColList.ListA, cd1);
                    CDAddComponent(clamps, eColList.ListA, cd1);
                    CDAddComponent(turntable, eColList.ListA, cd1);
                    CDAddRobot(robot, eColList.ListB, cd1, true, false, false);
                }
            }
        }

        public bool CollCanSetupPTCRobot()
        {
            return ((GetRobot() != null)  && ((GetTable() != null) || (GetClamps() != null)||(GetTurnTable()!=null)));
        }

        public void CollSetupPTCTool()
        {
            if (!AvailableCollisionDetectorNames.Contains(m_Jobmap.Robot.Name + "_" + C_PTCTOOL))
            {
                ISimComponent tool = GetTool();
                ISimComponent table = GetTable();
                ISimComponent clamps = GetClamps();
                ISimComponent turntable = GetTurnTable();
                // Same rule as the robot case, with the tool in list B instead of the robot.
                if ((tool != null) && ((table != null) || ((clamps != null))|| (turntable!=null)))
                {
                    ICollisionDetector cd1 = m_LandaliaSim.World.CreateLayoutItem<ICollisionDetector>(m_Jobmap.Robot.Name + "_" + C_PTCTOOL);
                    CDAddComponent(table, eColList.ListA, cd1);
                    CDAddComponent(clamps, eColList.ListA, cd1);
                    CDAddComponent(turntable, eColList.ListA, cd1);
                    CDAddComponent(tool, eColList.ListB, cd1);
                }
            }
        }

        public bool CollCanSetupPTCTool()
        {
            return ((GetTool() != null) && ((GetTable() != null) || (GetClamps() != null)||(GetTurnTable()!=null)));
        }

        public void CollSetupEnvRobot()
        {
            if (!AvailableCollisionDetectorNames.Contains(m_Jobmap.Robot.Name + "_" + C_ENVROBOT))
            {
                ISimComponent robot = GetRobot();
                List<ISimComponent> env = GetEnv();
                // GetEnv returns a list built by ToList, so the count check is what rejects a
                // world without environment components.
                if ((robot != null) && (env != null)&&(env.Count!=0))
                {
                    ICollisionDetector cd1 = m_LandaliaSim.World.CreateLayoutItem<ICollisionDetector>(m_Jobmap.Robot.Name + "_" + C_ENVROBOT);
                    CDAddComponents(env, eColList.ListA, cd1);
                    // The robot gets its dress packages and an exclusion for its own root node,
                    // and none of the link exclusions.
                    CDAddRobot(robot, eColList.ListB, cd1, true, true, false);
                }
            }
        }

        public bool CollCanSetupEnvRobot()
        {
            // GetEnv builds its result with ToList, so Count is read here without a null check.
            return ((GetRobot() != null) && (GetEnv().Count!=0));
        }

        public void CollSetupEnvTool()
        {
            if (!AvailableCollisionDetectorNames.Contains(m_Jobmap.Robot.Name + "_" + C_ENVTOOL))
            {
                List<ISimComponent> env = GetEnv();
                ISimComponent tool = GetTool();
                if ((tool != null) && (env != null)&&(env.Count!=0))
                {
                    ICollisionDetector cd1 = m_LandaliaSim.World.CreateLayoutItem<ICollisionDetector>(m_Jobmap.Robot.Name + "_" + C_ENVTOOL);
                    CDAddComponents(env, eColList.ListA, cd1);
                    CDAddComponent(tool, eColList.ListB, cd1);
                }
            }
        }

        public bool CollCanSetupEnvTool()
        {
            return ((GetTool() != null) && (GetEnv().Count!=0));
        }

        public void CollSetupEnvPart()
        {
            if (!AvailableCollisionDetectorNames.Contains(m_Jobmap.Robot.Name + "_" + C_ENVPART))
            {
                List<ISimComponent> env = GetEnv();
                ISimComponent part = GetPart();
                if ((part != null) && (env != null) && (env.Count != 0))
                {
                    ICollisionDetector cd1 = m_LandaliaSim.World.CreateLayoutItem<ICollisionDetector>(m_Jobmap.Robot.Name + "_" + C_ENVPART);
                    CDAddComponents(env, eColList.ListA, cd1);
                    CDAddComponent(part, eColList.ListB, cd1);
                }
            }
        }

        public bool CollCanSetupEnvPart()
        {
            return ((GetPart() != null) && (GetEnv().Count != 0));
        }

        public void CollSetupKLAxisRobot()
        {
            if (!AvailableCollisionDetectorNames.Contains(m_Jobmap.Robot.Name + "_" + C_KLROBOT))
            {
                ISimComponent robot = GetRobot();
                ISimComponent klaxis = GetKLAxis();
                if ((robot != null) && (klaxis != null))
                {
                    ICollisionDetector cd1 = m_LandaliaSim.World.CreateLayoutItem<ICollisionDetector>(m_Jobmap.Robot.Name + "_" + C_KLROBOT);
                    CDAddComponent(klaxis, eColList.ListA, cd1);
                    // Same robot setup as the environment case: dress packages added and the root
                    // node excluded.
                    CDAddRobot(robot, eColList.ListB, cd1, true, true, false);
                }
            }
        }

        public bool CollCanSetupKLAxisRobot()
        {
            return ((GetRobot() != null) && (GetKLAxis() != null));
        }

        public void CollSetupKLAxisTool()
        {
            if (!AvailableCollisionDetectorNames.Contains(m_Jobmap.Robot.Name + "_" + C_KLTOOL))
            {
                ISimComponent klaxis = GetKLAxis();
                ISimComponent tool = GetTool();
                if ((tool != null) && (klaxis != null))
                {
                    ICollisionDetector cd1 = m_LandaliaSim.World.CreateLayoutItem<ICollisionDetector>(m_Jobmap.Robot.Name + "_" + C_KLTOOL);
                    CDAddComponent(klaxis, eColList.ListA, cd1);
                    CDAddComponent(tool, eColList.ListB, cd1);
                }
            }
        }

        public bool CollCanSetupKLAxisTool()
        {
            return ((GetTool() != null) && (GetKLAxis() != null));
        }

        public void CollSetupKLAxisPart()
        {
            if (!AvailableCollisionDetectorNames.Contains(m_Jobmap.Robot.Name + "_" + C_KLPART))
            {
                ISimComponent klaxis = GetKLAxis();
                ISimComponent part = GetPart();
                if ((part != null) && (klaxis != null))
                {
                    ICollisionDetector cd1 = m_LandaliaSim.World.CreateLayoutItem<ICollisionDetector>(m_Jobmap.Robot.Name + "_" + C_KLPART);
                    CDAddComponent(klaxis, eColList.ListA, cd1);
                    CDAddComponent(part, eColList.ListB, cd1);
                }
            }
        }

        public bool CollCanSetupKLAxisPart()
        {
            return ((GetPart() != null) && (GetKLAxis() != null));
        }

        /// <summary>
        /// Appends entries to one of the detector's node lists and writes the whole list back; it
        /// returns without change when either the component or the detector is null.
        /// </summary>
        public void CDAddRobot(ISimComponent comp, eColList list, ICollisionDetector collisionDetector, bool includeDressPackages, bool excludeRootNode, bool excludeLink6)
        {
            if (comp == null) return;
            if (collisionDetector == null) return;

            List<NodeListEntry> colList;
            if (list == eColList.ListA)
            {
                // Copies the current entries so the new ones are added after them rather than
                // replacing them.
                colList = collisionDetector.NodeListA.ToList();
            }
            else
            {
                colList = collisionDetector.NodeListB.ToList();
            }

            // The robot root node goes in first as a body entry with Self scope, followed by any
            // dress packages and then the exclusions.
            colList.Add(new NodeListEntry(comp.RootNode, NodeEntryScope.Self, NodeEntryType.Body));

            if (includeDressPackages)
            {
                List<ISimComponent> dressPackages = GetDressPackages();
                foreach (ISimComponent dressPackage in dressPackages)
                {
                    colList.Add(new NodeListEntry(dressPackage.RootNode, NodeEntryScope.Self, NodeEntryType.Body));
                }
            }

            if (excludeLink6)
            {
                // Link 6 and link 5 are excluded with scope None, while the mount plate is
                // excluded with Subtree scope, so everything under the mount plate is left out as
                // well.
                ISimNode node = CmoRobotViewModel.FindLink6(comp);
                if (node != null)
                {
                    colList.Add(new NodeListEntry(node, NodeEntryScope.None, NodeEntryType.Exclusion));
                }

                node = CmoRobotViewModel.FindMountPlate(comp);
                if (node != null)
                {
                    colList.Add(new NodeListEntry(node, NodeEntryScope.Subtree, NodeEntryType.Exclusion));
                }

                node = CmoRobotViewModel.FindLink5(comp);
                if (node != null)
                {
                    colList.Add(new NodeListEntry(node, NodeEntryScope.None, NodeEntryType.Exclusion));
                }
            }

            if (excludeRootNode)
            {
                ISimNode node = comp.RootNode;
                if (node != null)
                {
                    colList.Add(new NodeListEntry(node, NodeEntryScope.None, NodeEntryType.Exclusion));
                }
            }

            // Writing back through SetNodeListA or SetNodeListB is what actually changes the
            // detector; the copied list alone has no effect.
            if (list == eColList.ListA)
            {
                collisionDetector.SetNodeListA(colList);
            }
            else
            {
                collisionDetector.SetNodeListB(colList);
            }
        }

        /// <summary>
        /// Adds the component's root node as one body entry with Self scope, keeping existing
        /// entries; null inputs leave the detector unchanged.
        /// </summary>
        public void CDAddComponent(ISimComponent comp, eColList list, ICollisionDetector collisionDetector)
        {
            if (comp == null) return;
            if (collisionDetector == null) return;

            List<NodeListEntry> colList;
            if (list == eColList.ListA)
            {
                colList = collisionDetector.NodeListA.ToList();
            }
            else
            {
                colList = collisionDetector.NodeListB.ToList();
            }

            colList.Add(new NodeListEntry(comp.RootNode, NodeEntryScope.Self, NodeEntryType.Body));

            if (list == eColList.ListA)
            {
                collisionDetector.SetNodeListA(colList);
            }
            else
            {
                collisionDetector.SetNodeListB(colList);
            }
        }

        /// <summary>
        /// Same as CDAddComponent but with Subtree scope, so the body entry covers everything below
        /// the component's root node.
        /// </summary>
        public void CDAddTree(ISimComponent comp, eColList list, ICollisionDetector collisionDetector)
        {
            if (comp == null) return;

            if (collisionDetector == null) return;

            List<NodeListEntry> colList;
            if (list == eColList.ListA)
            {
                colList = collisionDetector.NodeListA.ToList();
            }
            else
            {
                colList = collisionDetector.NodeListB.ToList();
            }

            colList.Add(new NodeListEntry(comp.RootNode, NodeEntryScope.Subtree, NodeEntryType.Body));

            if (list == eColList.ListA)
            {
                collisionDetector.SetNodeListA(colList);
            }
            else
            {
                collisionDetector.SetNodeListB(colList);
            }
        }
        /// <summary>
        /// Walks rootNode's children recursively and goes deeper only into children whose component
        /// has the same SharingId as comp, so nodes of attached components are not visited.
        /// </summary>
        private void ExcludeNodes(ISimComponent comp, ISimNode rootNode, string nameStart, ref List<NodeListEntry> colList)
        {
            if (rootNode == null)
            {
                return;
            }

            foreach (ISimNode childNode in rootNode.Children)
            {
                if (comp.SharingId == childNode.Component.SharingId)
                {
                    // Each child whose name starts with nameStart appends one Exclusion entry with
                    // scope None; the search continues below it either way.
                    if (childNode.Name.StartsWith(nameStart))
                    {
                        colList.Add(new NodeListEntry(comp.RootNode, NodeEntryScope.None, NodeEntryType.Exclusion));
                    }

                    ExcludeNodes(comp, childNode, nameStart, ref colList);
                }
            }
        }
        /// <summary>
        /// Adds one Self-scoped body entry for each component in order; a null or empty list, or a
        /// null detector, leaves the detector unchanged.
        /// </summary>
        public void CDAddComponents(List<ISimComponent> comps, eColList list, ICollisionDetector collisionDetector)
        {
            if (comps == null)      return;
            if (comps.Count==0)     return;
            if (collisionDetector==null) return;

            List<NodeListEntry> colList;
            if (list == eColList.ListA)
            {
                colList = collisionDetector.NodeListA.ToList();
            }
            else
            {
                colList = collisionDetector.NodeListB.ToList();
            }

            foreach (ISimComponent c in comps)
            {
                colList.Add(new NodeListEntry(c.RootNode, NodeEntryScope.Self, NodeEntryType.Body));
            }

            if (list == eColList.ListA)
            {
                collisionDetector.SetNodeListA(colList);
            }
            else
            {
                collisionDetector.SetNodeListB(colList);
            }
        }

        /// <summary>
        /// Only prints when bShowCollision is true, as an error whose title is sMsg (the detector
        /// name when called from Detect) and whose text is "[compA]:[nodeA]  -  [compB]:[nodeB]".
        /// </summary>
        public void ShowCollision(ICollisionRecord CollInfo, Boolean bShowCollision, String sMsg)
        {
            if (bShowCollision)
            {
                string A_NODE = CollInfo.NodeA.Name;
                string A_SIM = CollInfo.NodeA.Component.Name;
                string B_NODE = CollInfo.NodeB.Name;
                string B_SIM = CollInfo.NodeB.Component.Name;
                m_Jobmap.JobMaps.Msg.PrintErrMsg(sMsg, "[" + A_SIM + "]:[" + A_NODE + "]  -  [" + B_SIM + "]:[" + B_NODE + "]");
            }
        }

        /// <summary>
        /// Starts from the root node of the robot component and collects the separate components
        /// found inside the robot's node tree.
        /// </summary>
        public List<ISimComponent> GetDressPackages()
        {
            ISimComponent robotComp = m_Jobmap.Robot.robot;
            ISimNode parentNode = robotComp.RootNode;
            string RobotName = robotComp.Name;
            return GetDressPackagesRecursive(parentNode, RobotName);
        }

        private List<ISimComponent> GetDressPackagesRecursive(ISimNode ParentNode, string RobotName)
        {
            ISimComponent comp = ParentNode.Component;
            List<ISimComponent> compList = new List<ISimComponent>();

            // A node whose component name differs from the robot name is taken as a package, and
            // its children are not searched further; components are compared by name, so one that
            // shares the robot's name is searched instead of collected.
            if (!String.Equals(comp.Name, RobotName))
            {
                compList.Add(comp);
            }
            else if (ParentNode != m_Jobmap.Robot.Controller.FlangeNode)
            {
                foreach (ISimNode childNode in ParentNode.Children)
                {
                    compList.AddRange(GetDressPackagesRecursive(childNode, RobotName));
                }
            }

            return compList;
        }
        #endregion
        #region Single KRC4/3 installations
        /// <summary>
        /// Each lookup returns the first world component whose token matches, in the world's
        /// component order, or null when there is none.
        /// </summary>
        public ISimComponent GetKLAxis()
        {
            return m_LandaliaSim.World.Components.FirstOrDefault(c => String.Equals(c.GetToken(), "Linear Axis"));
        }
        public ISimComponent GetRobot()
        {
            return m_Jobmap.Robot.robot;
        }
        public ISimComponent GetTable()
        {
            return m_LandaliaSim.World.Components.FirstOrDefault(c => String.Equals(c.GetToken(), "Table"));
        }
        public ISimComponent GetTurnTable()
        {
            // Either token counts, so a "Positioner" component is used as the turntable.
            return m_LandaliaSim.World.Components.FirstOrDefault(c => String.Equals(c.GetToken(), "Turn Table") || String.Equals(c.GetToken(), "Positioner"));
        }
        public ISimComponent GetClamps()
        {
            return m_LandaliaSim.World.Components.FirstOrDefault(c => String.Equals(c.GetToken(), "Clamps"));
        }
        public ISimComponent GetPart()
        {
            return m_LandaliaSim.World.Components.FirstOrDefault(c => String.Equals(c.GetToken(), "Workpiece"));
        }
        /// <summary>
        /// Returns every environment component, not just the first, and an empty list when there
        /// are none.
        /// </summary>
        public List<ISimComponent> GetEnv()
        {
            return m_LandaliaSim.World.Components.Where(c => String.Equals(c.GetToken(), "Environment")).ToList();
        }
        public ISimComponent GetTool()
        {
            // Any of four tokens marks a tool; when several such components exist, the first in
            // world order wins.
            return m_LandaliaSim.World.Components.FirstOrDefault(c => (String.Equals(c.GetToken(), "Tool") || String.Equals(c.GetToken(), "GenericTool") || String.Equals(c.GetToken(), "GripperTool") || String.Equals(c.GetToken(), "Gripper")));
        }
        #endregion
        /// <summary>
        /// Selects which of a detector's two node lists, NodeListA or NodeListB, the CDAdd helpers
        /// write to.
        /// </summary>
        public enum eColList
        {
            ListA, ListB
        }
        #region EnvBox
        public void ResetEnvBoxes()
        {
            // The first call only creates the lists; later calls restore the recorded visibility
            // and then start new empty lists.
            if (m_EnvBoxes == null)
            {
                m_EnvBoxes = new List<ISimComponent>();
                m_envBoxVisible = new List<bool>();
            }
            else
            {
                for (int i = 0; i < m_EnvBoxes.Count; i++)
                {
                    ISimComponent ic = m_EnvBoxes[i];
                    bool b = m_envBoxVisible[i];
                    // Uses the same property choice as setEnvBoxes, preferring SidesVisible and
                    // otherwise Visible, so each value goes back to the property it was read from.
                    if (ic.HasProperty("SidesVisible"))
                    {
                        ic.GetProperty("SidesVisible").Value = b;
                    }
                    else
                    {
                        ic.GetProperty("Visible").Value = b;
                    }

                }

                // A render is requested only when at least one box was restored.
                if (m_EnvBoxes.Count() > 0)
                {
                    m_Jobmap.JobMaps.RenderService.RequestRender();
                }
                m_EnvBoxes = new List<ISimComponent>();
                m_envBoxVisible = new List<bool>();
            }
        }
        /// <summary>
        /// Records every environment box that has an EnvBoxVersion property and a SidesVisible or
        /// Visible property, and forces it visible when ForceEnvironmentOn is set; boxes with
        /// neither property are not recorded.
        /// </summary>
        public void setEnvBoxes(Boolean ForceEnvironmentOn)
        {
            Boolean bVis;
            Boolean bChanged = false;
            ReadOnlyCollection<ISimComponent> c = m_LandaliaSim.World.Components;
            foreach (ISimComponent ic in c)
            {
                // Boxes are matched with IsOfType, not the token compare that GetEnv uses, so the
                // two can select different components.
                if (ic.IsOfType("Environment") && ic.HasProperty("EnvBoxVersion"))
                {
                    if (ic.HasProperty("SidesVisible"))
                    {
                        // The current value is stored before any change, so ResetEnvBoxes can put
                        // back what the user had.
                        bVis = (Boolean)ic.GetProperty("SidesVisible").Value;
                        m_EnvBoxes.Add(ic);
                        m_envBoxVisible.Add(bVis);
                        if (ForceEnvironmentOn)
                        {
                            ic.GetProperty("SidesVisible").Value = true;
                            bChanged = true;
                        }
                    }
                    else
                    {
                        if (ic.HasProperty("Visible"))
                        {
                            bVis = (Boolean)ic.GetProperty("Visible").Value;
                            m_EnvBoxes.Add(ic);
                            m_envBoxVisible.Add(bVis);
                            if (ForceEnvironmentOn)
                            {
                                ic.GetProperty("Visible").Value = true;
                                bChanged = true;
                            }
                        }
                    }
                }
            }

            // A render is requested only if some box was forced visible, e.g. never when
            // ForceEnvironmentOn is false.
            if (bChanged)
            {
                m_Jobmap.JobMaps.RenderService.RequestRender();
            }
        }
        #endregion
    }
}
