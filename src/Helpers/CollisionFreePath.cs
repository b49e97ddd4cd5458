/*
 * Plans a collision-free joint-space motion for the job map's robot between two axis
 * configurations, and can also re-check an existing path or read stored paths from a job map XML
 * file. CalculateCFP fills a grid roadmap of joint configurations linked to their grid neighbours,
 * adds the start and then the end point with edges to their nearest points, and hands over to
 * FindCfpPath. FindCfpPath alternates an A* search over edges not yet known to collide with lazy
 * collision checks of the path found, storing every collision in the point and edge flags so the
 * next search avoids it. A collision-free result is optionally shortened by direct shortcuts and
 * resampled by motion time. During the search and in VerifyPath, temporary enlarged block features
 * around environment components and per-detector tolerances derived from start and end clearances
 * shape the collision checks; graph, targets and boxes are released afterwards, and
 * mBusyCalculating blocks settings changes meanwhile.
 */
using Caliburn.Micro;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.JobMap;
using NordaVio.Applications.JobMap.JobMapCommands;
using NordaVio.Applications.Settings;
using NordaVio.Applications.ViewModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;
using Vector3 = VisualComponents.Create3D.Vector3;

namespace NordaVio.Applications.Helpers
{
    public class CollisionFreePath
    {
        /// <summary>
        /// Feature names of the temporary boxes start with this prefix followed by the node name;
        /// Destroy1NodeBBox deletes every root-feature child whose name starts with it.
        /// </summary>
        private const string C_BBOX_NAME = "CFP_Temp_BoundingBox";
        /// <summary>
        /// Integer component property whose presence marks a component as carrying temporary boxes
        /// and whose value counts how often they were built; ResizeOrDestroyBBox divides the
        /// configured offset by this count.
        /// </summary>
        private const string C_BBOX_PROP = "CFP_Temp_BB_Tries";
        private const string C_BBOX_MATERIAL = "glass1";
        /// <summary>
        /// Once the try count would exceed this value, ResizeOrDestroyBBox removes the component's
        /// boxes without rebuilding them.
        /// </summary>
        private const int C_BBOX_MAXTRIES = 3;
        private const int C_MAX_JOINTS = 12;
        private const double C_COST_MULTIPLIER = 1d;

        #region internal classes

        /// <summary>
        /// Roadmap vertex: one joint configuration plus the indices of every edge that touches it.
        /// Only the ForwardChecked and ForwardCollision flags are ever set on points.
        /// </summary>
        private class rCfpPoint
        {
            public rAxes axes;
            public eCollisionCheck CollisionCheck;
            /// <summary>
            /// EdgeIndices grows in ascending order because addEdge appends edges with increasing
            /// indices, and findEdge depends on that order. LastEdgeIndex is kept equal to
            /// EdgeIndices.Count - 1 by addEdgeReference and bounds every loop over the list.
            /// </summary>
            public List<int> EdgeIndices;
            public int LastEdgeIndex;

            public rCfpPoint(int count)
            {
                axes = new rAxes(count);
                CollisionCheck = 0;
                EdgeIndices = new List<int>(15);
                LastEdgeIndex = -1;
            }

            public rCfpPoint(rAxes axesx)
            {
                axes = new rAxes(axesx);
                CollisionCheck = 0;
                EdgeIndices = new List<int>(15);
                LastEdgeIndex = -1;
            }

            /// <summary>
            /// Used when grid points are stored, so the working point reused by
            /// AddNonRandomRecursive does not become the stored one; a new rAxes and a new edge
            /// list are built from the original's.
            /// </summary>
            public rCfpPoint(rCfpPoint original)
            {
                axes = new rAxes(original.axes);
                CollisionCheck = original.CollisionCheck;
                EdgeIndices = new List<int>(original.EdgeIndices);
                LastEdgeIndex = original.LastEdgeIndex;
            }
        }

        /// <summary>
        /// Undirected roadmap connection; cost is the weighted joint distance from Distance.
        /// Forward means moving from pointIndex1 to pointIndex2, reverse the opposite, and each
        /// direction is checked and flagged on its own because the interpolated motion is tested in
        /// travel order.
        /// </summary>
        private class rCfpEdge
        {
            public double cost;
            public int pointIndex1; // index to points vector 
            public int pointIndex2; // index to points vector 
            public eCollisionCheck CollisionCheck;
        }

        /// <summary>
        /// Checked bits record that a test has been done, Collision bits its result; a Collision
        /// bit only counts together with its Checked bit. IsCollisionPoint sets all four on edges
        /// that touch a colliding point.
        /// </summary>
        [Flags]
        private enum eCollisionCheck
        {
            ForwardChecked = 1,
            ForwardCollision = 2,
            ReverseChecked = 4,
            ReverseCollision = 8,
        }

        /// <summary>
        /// A* search record. ParentIndex refers to positions in the roadmapNodes array, pointIndex
        /// to mPoints. TotalCost is FunctionWeight * cost + (1 - FunctionWeight) * Heuristic. Being
        /// a struct, a copy taken from the array must be written back after changes.
        /// </summary>
        private struct rRoadmapNode
        {
            public int pointIndex;
            public int ParentIndex;
            public int FollowedEdgeIndex;
            public double cost;
            public double Heuristic;
            public double TotalCost;
            public bool Closed;
        }

        #endregion internal classes

        // data
        private int mStartPointIndex;

        /// <summary>
        /// Set to -1 by CreateNewPoints until the end point is added. FindShortestPath also expects
        /// the end point to be the last entry in mPoints, because it takes its heuristic target
        /// from mPointsLastIndex.
        /// </summary>
        private int mEndPointIndex;
        private List<rCfpPoint> mPoints;
        /// <summary>
        /// Index of the last element of mPoints, kept by hand as Count - 1 and -1 when empty or
        /// freed; AddNonRandomPoint computes grid neighbour indices from it.
        /// </summary>
        private int mPointsLastIndex;
        /// <summary>
        /// Edges in insertion order: grid edges, then nearest-neighbour and start-end edges, then
        /// smoothing shortcuts. An edge's position in this list is its index in every point's
        /// EdgeIndices and in the search.
        /// </summary>
        private List<rCfpEdge> mEdges;
        private int mEdgesLastIndex;
        private bool mInitialized;
        /// <summary>
        /// True only after the grid was built and not freed again; the start and end setters add
        /// their direct edge only while it is set, and any failure in AddPoint clears it.
        /// </summary>
        private bool mPointsCreated;
        /// <summary>
        /// Raw start and end configurations, read while the grid is generated to place grid values
        /// on the start and end joint values.
        /// </summary>
        private rAxes mStartPointAxes;
        private rAxes mEndPointAxes;

        private CFPCmd mCfpCommand;
        private JobMapViewModel mJobmap;
        private ISimComponent mRobot;
        private IRobotController mKrc;

        //global variables
        private bool mBusyCalculating;



        /// <summary>
        /// Statistics reset at the start of FindCfpPath and VerifyPath and printed by CalculateCFP.
        /// The point and edge counters count only point tests and edge samples that reach the
        /// detector, not cached results.
        /// </summary>
        public int NumberCollisionChecksPoints;
        public int NumberCollisionChecksEdges;
        public TimeSpan TimeInPathFinding;
        public TimeSpan TimeInCollisionChecking;
        /// <summary>
        /// Public stop flag, reset by CalculateCFP and VerifyPath. It is read once after grid
        /// creation in CalculateCFP and between search iterations in FindCfpPath, so it can be set
        /// from UI handlers run by the Application.DoEvents calls.
        /// </summary>
        public bool StopCalculating;

        private rCFPSettings mSettings;

        // strings for messages
        private string m_str_Step;
        /// <summary>
        /// Localized labels loaded from the language database in Initialize and joined into the
        /// progress texts.
        /// </summary>
        private string m_str_Search;
        private string m_str_ColCheck;
        private string m_str_Point;
        private string m_str_Smoothing;
        private string m_str_AddingPoints;

        /// <summary>
        /// Progress throttling during grid generation: m_waitForProgressEvent is the point count
        /// between events, a thousandth of the grid size; the accumulation field is the count that
        /// triggers the next event; the counter holds the points made so far. Below 1000 points the
        /// interval is 0, so every point raises an event.
        /// </summary>
        private int m_waitForProgressEvent;
        private int m_waitForProgressEventAccumulation;
        private int m_waitForProgressCounter;
        /// <summary>
        /// Per joint, half the grid spacing; grid values lie at ConstrainedMin plus odd multiples
        /// of it.
        /// </summary>
        private List<double> m_steps;
        /// <summary>
        /// Grid coordinate of each joint for the point being generated; AddNonRandomPoint reads it
        /// to decide which lower neighbours exist.
        /// </summary>
        private List<int> m_currentLevel;

        /// <summary>
        /// Language-database key of the last error and, for unexpected exceptions, the message with
        /// stack trace; CalculateCFP returns both.
        /// </summary>
        private string m_ErrorMsg1;
        private string m_ErrorMsg2;
        /// <summary>
        /// The general target is moved for point checks and receives interpolated poses; targets 1
        /// and 2 hold the two ends of the edge being sampled. All three are created per calculation
        /// and disposed afterwards.
        /// </summary>
        private IMotionTarget m_MotionTarget = null;
        private IMotionTarget m_MotionTarget1 = null;
        private IMotionTarget m_MotionTarget2 = null;
        private IMotionInterpolator m_MotionInterpolator = null;
        private IMotionTester m_MotionTester = null;

        /// <summary>
        /// A3 angle in degrees at which the arm is stretched, from initZeroTolerance2; roadmap
        /// points within 10 of it are moved away and resampled poses that close are dropped.
        /// </summary>
        private double m_A3Stretched;

        private CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// Passed to DetectCollision by the point and edge checks; it is set to true here and not
        /// changed in this class, so those checks use the m_cd_tolerance dictionary.
        /// </summary>
        private bool m_UseTolerance = true;

        /// <summary>
        /// Raised with localized progress text during grid generation, point insertion, search,
        /// smoothing and verification.
        /// </summary>
        public event EventHandler<string>Progress;

        /// <summary>
        /// The getter initializes on demand, so settings exist once a robot is present. The setter
        /// is refused with an error message while a calculation runs, since grid generation and
        /// search read these settings throughout.
        /// </summary>
        public rCFPSettings CfpSettings
        {
            get
            {
                if (!mInitialized) Initialize();
                return mSettings;
            }
            set
            {
                if (!mBusyCalculating)
                {
                    if (!mInitialized)
                        Initialize();

                    mSettings = value;
                    // Resolution is clamped to at least 1 because grid generation divides by it
                    // and loops over it; Neighbours to at least 1 so AddPoint links each inserted
                    // point to some existing point.
                    for (short ix = 0; ix < mSettings.JointData.JointCount; ix++)
                    {
                        if (mSettings.JointData.Joints[ix].Resolution < 1)
                            mSettings.JointData.Joints[ix].Resolution = 1;
                    }
                    if (mSettings.Neighbours < 1) mSettings.Neighbours = 1;
                }
                else
                    JobMapsViewModel.GlobalJobMaps.Msg.PrintErrMsg("ERR_CFP_CHANGE_SETTINGS");
            }
        }

        #region init

        /// <summary>
        /// Takes the job map from the command and initializes at once; if the job map has no robot
        /// yet, mInitialized stays false and the settings getter or CalculateCFP retry later.
        /// </summary>
        public CollisionFreePath(CFPCmd cfpCommand)
        {
            this.mBusyCalculating = false;
            this.mInitialized = false;
            this.mPointsCreated = false;
            this.mCfpCommand = cfpCommand;
            this.mJobmap = this.mCfpCommand.Jobmap;
            Initialize();
        }

        /// <summary>
        /// Returns without setting mInitialized when job map or robot are missing. Otherwise
        /// replaces mSettings with fresh settings from the job map, so settings assigned earlier
        /// are discarded, creates the collision helper, loads progress texts and computes the
        /// stretched A3 angle.
        /// </summary>
        private void Initialize()
        {
            if (mJobmap == null)
                return;

            if (mJobmap.Robot == null)
                return;

            int numJoints = mJobmap.Robot.Joints.Count;
            mSettings = new rCFPSettings(mJobmap);
            m_Collisions = new Collisions(mJobmap);

            m_str_ColCheck = mJobmap.JobMaps.LanguageDatabase.GetStr("LBL_CFP_PROGRESS_COLLISIONCHECKS");
            m_str_Point = mJobmap.JobMaps.LanguageDatabase.GetStr("LBL_CFP_PROGRESS_POINT");
            m_str_Search = mJobmap.JobMaps.LanguageDatabase.GetStr("LBL_CFP_PROGRESS_SEARCH");
            m_str_Smoothing = mJobmap.JobMaps.LanguageDatabase.GetStr("LBL_CFP_PROGRESS_SMOOTHING");
            m_str_Step = mJobmap.JobMaps.LanguageDatabase.GetStr("LBL_CFP_PROGRESS_STEP");
            m_str_AddingPoints = mJobmap.JobMaps.LanguageDatabase.GetStr("LBL_CFP_PROGRESS_ADDING_POINTS");

            initZeroTolerance2();
            this.mInitialized = true;
            this.mPointsCreated = false;
        }

        /// <summary>
        /// Rebuilds settings, collision helper and texts from the current job map, dropping any
        /// settings assigned through CfpSettings.
        /// </summary>
        public void ReInitialize()
        {
            Initialize();
        }

        #endregion init

        #region properties

        /// <summary>
        /// Setting appends the configuration without zero-tolerance adjustment and links it to its
        /// nearest points in AddPoint; once the grid exists and a start point is present it also
        /// adds a direct start-to-end edge with the start as pointIndex1. CalculateCFP sets it
        /// after startpoint, which both creates that edge and leaves the end as the last point in
        /// mPoints.
        /// </summary>
        private rAxes endPoint
        {
            get { return mPoints[mEndPointIndex].axes; }
            set
            {
                rCfpPoint point = new rCfpPoint(value);
                mEndPointIndex = AddPoint(point, false); // if given start point is already in mPoints, reuse
                rCfpEdge edge = new CollisionFreePath.rCfpEdge();
                if (mInitialized && mPointsCreated)
                {
                    // mStartPointIndex is -1 after CreateNewPoints until startpoint is set; the
                    // start is appended after the grid, so its index is above 0 once set.
                    if (mStartPointIndex > 0)
                    {
                        edge.CollisionCheck = 0;
                        // compute weight  
                        double w = Distance(value, mPoints[mStartPointIndex].axes);
                        edge.cost = w;
                        edge.pointIndex2 = mEndPointIndex;
                        edge.pointIndex1 = mStartPointIndex;
                        addEdge(edge);
                    }
                }
            }
        }

        /// <summary>
        /// Counterpart of endPoint. When CalculateCFP sets it first, mEndPointIndex is still -1, so
        /// only the nearest-neighbour edges from AddPoint are added here.
        /// </summary>
        private rAxes startpoint
        {
            get { return mPoints[mStartPointIndex].axes; }
            set
            {
                rCfpPoint point = new rCfpPoint(value);
                mStartPointIndex = AddPoint(point, false); // if given start point is already in mPoints, reuse
                rCfpEdge edge = new CollisionFreePath.rCfpEdge();
                if (mInitialized && mPointsCreated)
                {
                    if (mEndPointIndex > 0)
                    {
                        edge.CollisionCheck = 0;
                        // compute weight  
                        double w = Distance(value, mPoints[mEndPointIndex].axes);
                        edge.cost = w;
                        edge.pointIndex2 = mEndPointIndex;
                        edge.pointIndex1 = mStartPointIndex;
                        addEdge(edge);
                    }
                }
            }
        }

        public CFPCmd CFPCommand
        {
            get { return mCfpCommand; }
        }

        #endregion properties

        #region calculation

        /// <summary>
        /// Clears the start and end indices so the setters that follow cannot link to stale points,
        /// then builds the grid; mPointsCreated tells the caller whether that worked.
        /// </summary>
        private void CreateNewPoints() // general function
        {
            mStartPointIndex = -1;
            mEndPointIndex = -1;
            mPointsCreated = false;
            if (!CreateNewNonRandomPoints())
                return;
            mPointsCreated = true;
        }

        /// <summary>
        /// Builds the grid roadmap: each joint is sampled at Resolution values, the full cross
        /// product becomes points, and each point is linked to its direct lower neighbour along
        /// every joint. Returns false with mPoints and mEdges set to null when the point count
        /// would overflow int, memory runs out or another exception occurs; caught errors are also
        /// printed.
        /// </summary>
        private bool CreateNewNonRandomPoints()
        {
            int numEdges = 0;

            try
            {
                // calculate step sizes for each node
                m_steps = new List<double>(mSettings.JointData.JointCount - 1);
                // One coordinate slot per joint, overwritten by the recursion for every point.
                m_currentLevel = new List<int>(mSettings.JointData.JointCount);
                for (int ix = 0; ix < mSettings.JointData.JointCount; ix++)
                {
                    m_currentLevel.Add(0);
                }

                // free memory and check if too many nodes
                int pointSize = 1;
                // pointSize ends as the product of all resolutions, e.g. 10, 10 and 10 give 1000
                // points. The test before each multiplication stops before the product could pass
                // int.MaxValue.
                for (int ix = 0; ix < mSettings.JointData.JointCount; ix++)
                {
                    if ((int.MaxValue / mSettings.JointData.Joints[ix].Resolution) <= pointSize)
                    {
                        m_steps.Clear();
                        m_steps = null;
                        m_currentLevel.Clear();
                        m_currentLevel = null;
                        m_ErrorMsg1 = "ERR_CFP_TOO_MANY_NODES";
                        return false;
                    }
                    pointSize *= mSettings.JointData.Joints[ix].Resolution;
                    // numEdges counts joints with more than one value; each point has at most that
                    // many lower neighbours, so numEdges * pointSize bounds the grid edge count.
                    if (mSettings.JointData.Joints[ix].Resolution > 1) numEdges++;
                    // Half spacing: ConstrainedMin -180, ConstrainedMax 180 and Resolution 4 give
                    // 45, and the grid values -135, -45, 45 and 135 are the centres of four equal
                    // cells.
                    m_steps.Add((mSettings.JointData.Joints[ix].ConstrainedMax - mSettings.JointData.Joints[ix].ConstrainedMin) /
                                (2 * mSettings.JointData.Joints[ix].Resolution));
                }
                mPoints = new List<rCfpPoint>(pointSize + 1000);
                mPointsLastIndex = -1;
                mEdges = new List<rCfpEdge>(numEdges * pointSize);
                mEdgesLastIndex = -1;
                m_waitForProgressEvent = pointSize / 1000;
                m_waitForProgressCounter = 0;
                m_waitForProgressEventAccumulation = 0;
                int level = 0;
                // One working point is filled level by level and copied on each insertion.
                rCfpPoint point = new rCfpPoint(mSettings.JointData.JointCount);
                point.CollisionCheck = 0;
                AddNonRandomRecursive(point, level);
                if (Progress != null)
                {
                    Progress(this, m_str_AddingPoints + " " + pointSize);
                }

                // Lets pending UI messages, such as a stop request, run before the caller goes on.
                Application.DoEvents();

                return true;
            }
            catch (OutOfMemoryException)
            {
                m_steps.Clear();
                m_steps = null;
                m_currentLevel.Clear();
                m_currentLevel = null;
                m_ErrorMsg1 = "ERR_CFP_OUTOFMEMORY";
                mJobmap.JobMaps.Msg.PrintMsg(m_ErrorMsg1, "", true);
            }
            catch (Exception e)
            {
                m_ErrorMsg1 = "ERR_UNEXPECTED_ERROR";
                m_ErrorMsg2 = e.Message + " in " + e.StackTrace;
                mJobmap.JobMaps.Msg.PrintMsg(m_ErrorMsg1, m_ErrorMsg2, true);
            }

            // free memory
            mPoints = null;
            mPointsLastIndex = -1;
            mEdges = null;
            mEdgesLastIndex = -1;
            mPointsCreated = false;
            return false;
        }

        /// <summary>
        /// Recursion depth equals joint index: each call loops over the values of joint level,
        /// writes the value into the shared point and descends, and the last joint adds the
        /// finished point. Points therefore come out in lexicographic order with the last joint
        /// changing fastest, which AddNonRandomPoint relies on to find neighbours by index.
        /// </summary>
        private void AddNonRandomRecursive(rCfpPoint Point, int level)
        {
            int ResXYZ = mSettings.JointData.Joints[level].Resolution;
            for (int ix = 0; ix < ResXYZ; ix++)
            {
                double valJointPos;
                // A joint with one value is fixed at the mean of its start and end values.
                if (ResXYZ == 1)
                    valJointPos = (mStartPointAxes.axis[level] + mEndPointAxes.axis[level])/2.0;
                else
                {
                    valJointPos = mSettings.JointData.Joints[level].ConstrainedMin +
                                  m_steps[level] * (1 + 2*ix);
                    // A grid value within half a spacing of the start value is replaced by it, or
                    // by the start-end mean when it is that close to the end too; likewise for the
                    // end value. With half spacing 45, start 50 and end -100, grid value 45
                    // becomes 50 and -135 becomes -100, while -45 and 135 stay.
                    if (Math.Abs(valJointPos - mStartPointAxes.axis[level]) < m_steps[level])
                    {
                        if (Math.Abs(valJointPos - mEndPointAxes.axis[level]) < m_steps[level])
                        {
                            valJointPos = (mStartPointAxes.axis[level] + mEndPointAxes.axis[level])/2.0;
                        }
                        else
                        {
                            valJointPos = mStartPointAxes.axis[level];
                        }
                    }
                    else if (Math.Abs(valJointPos - mEndPointAxes.axis[level]) < m_steps[level])
                    {
                        valJointPos = mEndPointAxes.axis[level];
                    }
                }

                if (level < mSettings.JointData.JointCount - 1)
                {
                    // not the last level recursive call
                    Point.axes.axis[level] = valJointPos;
                    m_currentLevel[level] = ix;
                    AddNonRandomRecursive(Point, level + 1);
                }
                else
                {
                    // Raises a progress event and pumps messages each time the counter reaches the
                    // threshold, then moves the threshold on by one interval.
                    if (m_waitForProgressCounter >= m_waitForProgressEventAccumulation)
                    {
                        m_waitForProgressEventAccumulation += m_waitForProgressEvent;
                        if (Progress != null)
                            Progress(this, m_str_AddingPoints + " " + m_waitForProgressCounter);
                        Application.DoEvents();
                    }
                    m_waitForProgressCounter++;
                    Point.axes.axis[level] = valJointPos;
                    m_currentLevel[level] = ix;
                    AddNonRandomPoint(Point);
                }
            }
        }

        /// <summary>
        /// Stores a copy of the point and links it to the grid point one step lower along each
        /// joint whose coordinate is above 0. One step in joint ix skips the product of the
        /// resolutions of all later joints, which iterSize accumulates from the last joint
        /// backwards. With resolutions 4, 3, 2, coordinates (1, 2, 1) give index 11 and neighbours
        /// 10, 9 and 5.
        /// </summary>
        private int AddNonRandomPoint(rCfpPoint Point)
        {
            // checkZeroTolerance changes the passed point in place, so the shared working point
            // also carries the adjusted values into later iterations.
            checkZeroTolerance(ref Point);
            mPointsLastIndex++;
            mPoints.Add(new rCfpPoint(Point));

            int iterSize = 1; // compute indexes of other edges
            for (int ix = mSettings.JointData.JointCount - 1; ix >= 0; ix--)
            {
                if (m_currentLevel[ix] > 0)
                {
                    // compute weight 
                    int ix2 = mPointsLastIndex - iterSize;
                    double w = Distance(Point.axes, mPoints[ix2].axes);
                    // compute indexes
                    rCfpEdge edge = new rCfpEdge();
                    edge.CollisionCheck = 0;
                    edge.cost = w;
                    // Each grid edge is created once, from the higher-index point, with the lower
                    // index as pointIndex1.
                    edge.pointIndex2 = mPointsLastIndex;
                    edge.pointIndex1 = ix2;
                    addEdge(edge);
                }
                iterSize *= mSettings.JointData.Joints[ix].Resolution;
            }

            return mPointsLastIndex;
        }

        /// <summary>
        /// Appends a point and links it to the Neighbours closest existing points by weighted
        /// Distance, found by a linear scan over all earlier points. Returns the new index, or -1
        /// after an exception, in which case mPoints and mEdges are dropped and mPointsCreated is
        /// cleared. checkZero false keeps the given axes unchanged, as the start and end setters
        /// need.
        /// </summary>
        private int AddPoint(rCfpPoint Point, bool checkZero = true)
        {
            try
            {
                if (checkZero)
                {
                    checkZeroTolerance(ref Point);
                }

                // The point starts without edges; any list it carried is replaced.
                Point.EdgeIndices = new List<int>(mSettings.Neighbours);
                Point.LastEdgeIndex = -1;
                mPointsLastIndex++;
                mPoints.Add(Point);

                double dist = 5.0;
                int max_numNeighbours = mSettings.Neighbours;
                // Both arrays stay sorted ascending by distance; the extra last slot takes the
                // entry pushed out, so the first Neighbours slots hold the best. Unused slots keep
                // distance 1e+10 and index -1.
                int[] closestPoints = new int[max_numNeighbours + 1];
                double[] orderWeight = new double[max_numNeighbours + 1];
                for (int i = 0; i <= max_numNeighbours; i++)
                {
                    orderWeight[i] = 1e+10; // start with a really big number
                    closestPoints[i] = -1;
                }

                for (int ixn = mPointsLastIndex - 1; ixn >= 0; ixn--)
                {
                    dist = Distance(Point.axes, mPoints[ixn].axes);

                    // Find position in closestPoints and reorder 
                    int iPos = max_numNeighbours;
                    // Insertion step from the back: larger entries shift one place back while the
                    // new point moves forward, stopping at the first entry not larger. With
                    // Neighbours 2 and weights 3, 8, a point at 5 yields 3, 5 and pushes 8 into
                    // the spare slot. On equal distances the point met first in the scan, the
                    // higher index, stays ahead.
                    for (iPos = max_numNeighbours - 1; iPos >= 0; iPos--)
                    {
                        if (dist >= orderWeight[iPos])
                        {
                            break;
                        } //found position
                        else
                        {
                            // reorder
                            closestPoints[iPos + 1] = closestPoints[iPos];
                            orderWeight[iPos + 1] = orderWeight[iPos];
                            closestPoints[iPos] = ixn;
                            orderWeight[iPos] = dist;
                        }
                    }
                }

                // With fewer earlier points than Neighbours, a -1 entry ends the loop. New edges
                // have the neighbour as pointIndex1.
                for (int ix = 0; ix <= max_numNeighbours - 1; ix++)
                {
                    if (closestPoints[ix] < 0) break; // no more points
                    rCfpEdge edge = new rCfpEdge();
                    edge.CollisionCheck = 0;
                    edge.cost = orderWeight[ix];
                    edge.pointIndex2 = mPointsLastIndex;
                    edge.pointIndex1 = closestPoints[ix];
                    addEdge(edge);
                }

                Progress?.Invoke(this, m_str_AddingPoints + " " + (mPointsLastIndex + 1));
                Application.DoEvents();

                return mPointsLastIndex;
            }
            catch (OutOfMemoryException)
            {
                m_ErrorMsg1 = "ERR_CFP_OUTOFMEMORY";
                mJobmap.JobMaps.Msg.PrintMsg(m_ErrorMsg1, "", true);
            }
            catch (Exception e)
            {
                m_ErrorMsg1 = "ERR_UNEXPECTED_ERROR";
                m_ErrorMsg2 = e.Message + " in " + e.StackTrace;
                mJobmap.JobMaps.Msg.PrintMsg(m_ErrorMsg1, m_ErrorMsg2, true);
            }

            // free memory
            mPoints = null;
            mPointsLastIndex = -1;
            mEdges = null;
            mEdgesLastIndex = -1;
            mPointsCreated = false;
            return -1;
        }

        /// <summary>
        /// Appends the edge and registers its index on both endpoints; the index is always the new
        /// largest one, so every point's edge list stays ascending.
        /// </summary>
        private void addEdge(rCfpEdge edge)
        {
            mEdgesLastIndex++;
            mEdges.Add(edge);
            addEdgeReference(edge.pointIndex1, mEdgesLastIndex);
            addEdgeReference(edge.pointIndex2, mEdgesLastIndex);
        }

        private void addEdgeReference(int pointIndex, int edgeIndex)
        {
            var n = mPoints[pointIndex];
            n.EdgeIndices.Add(edgeIndex);
            n.LastEdgeIndex++;
        }

        /// <summary>
        /// A* search from mStartPointIndex to mEndPointIndex over edges not flagged as colliding in
        /// the travel direction; unchecked edges count as free, so the result still needs checking.
        /// On success path holds point indices from start to end and edges[k] the edge joining
        /// path[k] and path[k+1]. Returns false, leaving both null, when no path remains or an
        /// exception is caught and printed.
        /// </summary>
        private bool FindShortestPath(out int[] path, out int[] edges)
        {
            path = null;
            edges = null;
            try
            {
                int iCounter = 0;
                int idx;
                double cost;

                // index = position + 1
                rRoadmapNode[] roadmapNodes = new rRoadmapNode[mPointsLastIndex + 2];
                int[] Point2roadmap = new int[mPointsLastIndex + 1];
                double ObjectiveFunctionWeight = mSettings.FunctionWeight;
                // The heuristic target is the last point added, which is the end point because
                // CalculateCFP sets it last.
                rAxes endAxes = mPoints[mPointsLastIndex].axes;

                int currentRoadmapNodeIndex = 0;
                HashSet<int> openNodes = new HashSet<int>();
                openNodes.Add(currentRoadmapNodeIndex);
                roadmapNodes[currentRoadmapNodeIndex].pointIndex = mStartPointIndex;
                roadmapNodes[currentRoadmapNodeIndex].ParentIndex = -1;
                roadmapNodes[currentRoadmapNodeIndex].FollowedEdgeIndex = -1;
                roadmapNodes[currentRoadmapNodeIndex].cost = 0;
                roadmapNodes[currentRoadmapNodeIndex].Heuristic = Distance(mPoints[mStartPointIndex].axes, endAxes);
                // FunctionWeight blends path cost and remaining distance: 1 orders by cost alone,
                // 0 by distance to the end alone. Weight 0.5, cost 30 and distance 40 give 35.
                roadmapNodes[currentRoadmapNodeIndex].TotalCost =
                    ObjectiveFunctionWeight * roadmapNodes[currentRoadmapNodeIndex].cost +
                    (1 - ObjectiveFunctionWeight) * roadmapNodes[currentRoadmapNodeIndex].Heuristic;
                Point2roadmap[mStartPointIndex] = 1;
                while (true) // A*-Algorithmus
                {
                    // Linear scan for the open entry with the smallest TotalCost; entries at 1e+8
                    // or more are never picked, and no pick ends the search without a path.
                    double minCost = 1e+8;
                    int minCostRoadmapNodeIndex = -1;
                    rRoadmapNode currNode = new rRoadmapNode();

                    foreach (int itx in openNodes)
                    {
                        idx = itx;
                        if (roadmapNodes[idx].TotalCost < minCost)
                        {
                            minCost = roadmapNodes[idx].TotalCost;
                            minCostRoadmapNodeIndex = idx;
                        }
                    }
                    if (minCostRoadmapNodeIndex == -1)
                    {
                        return false;
                    }

                    currNode = roadmapNodes[minCostRoadmapNodeIndex];

                    int currpointIndex = currNode.pointIndex;
                    cost = currNode.cost;
                    rCfpPoint crpoint = mPoints[currpointIndex];

                    // The goal test happens when the end is taken from the open set, not when it
                    // is first reached.
                    if (currpointIndex == mEndPointIndex)
                    {
                        break; // shortest path found, leave loop
                    }

                    for (int i = 0; i <= crpoint.LastEdgeIndex; i++) // follow all edges
                    {
                        int edgeIndex = crpoint.EdgeIndices[i];
                        rCfpEdge edge = mEdges[edgeIndex];
                        // && binds tighter than ||: the edge is usable from pointIndex1 without a
                        // forward collision, or from pointIndex2 without a reverse collision.
                        if ((edge.pointIndex1 == currpointIndex) && !edge.CollisionCheck.HasFlag(eCollisionCheck.ForwardCollision) ||
                            (edge.pointIndex2 == currpointIndex) && !edge.CollisionCheck.HasFlag(eCollisionCheck.ReverseCollision))
                        // no collision on graph outgoing from current node
                        {
                            int pointIndex = (edge.pointIndex1 == currpointIndex)
                                ? edge.pointIndex2
                                : edge.pointIndex1; // follow edge
                            if (Point2roadmap[pointIndex] == 0) // not visited
                            {
                                iCounter++;
                                roadmapNodes[iCounter].pointIndex = pointIndex;
                                roadmapNodes[iCounter].ParentIndex = minCostRoadmapNodeIndex;
                                roadmapNodes[iCounter].FollowedEdgeIndex = edgeIndex;
                                roadmapNodes[iCounter].cost = cost + edge.cost;
                                roadmapNodes[iCounter].Heuristic = Distance(mPoints[pointIndex].axes, endAxes);
                                roadmapNodes[iCounter].TotalCost = ObjectiveFunctionWeight * roadmapNodes[iCounter].cost +
                                                                   (1 - ObjectiveFunctionWeight) * roadmapNodes[iCounter].Heuristic;
                                Point2roadmap[pointIndex] = iCounter + 1;
                                openNodes.Add(iCounter);
                            }
                            else // already visited
                            {
                                idx = Point2roadmap[pointIndex] - 1;
                                // Closed entries are never updated or reopened.
                                if (!roadmapNodes[idx].Closed)
                                {
                                    double temp = cost + edge.cost;
                                    if (temp < roadmapNodes[idx].cost)
                                    {
                                        // get smaller path, adjust visited entry
                                        roadmapNodes[idx].cost = temp;
                                        roadmapNodes[idx].TotalCost = ObjectiveFunctionWeight * roadmapNodes[idx].cost +
                                                                      (1 - ObjectiveFunctionWeight) * roadmapNodes[idx].Heuristic;
                                        roadmapNodes[idx].ParentIndex = minCostRoadmapNodeIndex;
                                        roadmapNodes[idx].FollowedEdgeIndex = edgeIndex;
                                    }
                                }
                            }
                        }
                    }
                    // end of edges from current node

                    currNode.Closed = true;
                    // currNode is a copy of the struct, so it has to be stored back for Closed to
                    // take effect.
                    roadmapNodes[minCostRoadmapNodeIndex] = currNode;

                    openNodes.Remove(minCostRoadmapNodeIndex);
                    // find the next node to visit
                } // end of algorithm

                // determine path
                int Count = 0;
                // Counts the entries on the parent chain from the end back to the start entry,
                // whose ParentIndex is -1.
                int currIndex = Point2roadmap[mEndPointIndex] - 1;
                while (currIndex != -1)
                {
                    Count++;
                    currIndex = roadmapNodes[currIndex].ParentIndex;
                }
                Count--; // number of points in path is number of edges plus 1
                path = new int[Count + 1];
                edges = new int[Count];
                // looks strange, but it keeps order of points in path
                currIndex = Point2roadmap[mEndPointIndex] - 1;
                // Fills from the end backwards so path begins at the start point. For start, a,
                // end: Count is 2, path[2] is end and edges[1] the a-end edge, then path[1] is a
                // and edges[0] the start-a edge, and the loop leaves currIndex at the start entry
                // for path[0].
                for (int i = Count; i > 0; i--)
                {
                    rRoadmapNode currNode = roadmapNodes[currIndex];
                    path[i] = currNode.pointIndex;
                    edges[i - 1] = currNode.FollowedEdgeIndex;
                    currIndex = currNode.ParentIndex;
                }
                path[0] = roadmapNodes[currIndex].pointIndex;
                return true;
            }
            catch (OutOfMemoryException)
            {
                m_ErrorMsg1 = "ERR_CFP_OUTOFMEMORY";
                mJobmap.JobMaps.Msg.PrintMsg(m_ErrorMsg1, "", true);
            }
            catch (Exception e)
            {
                m_ErrorMsg1 = "ERR_UNEXPECTED_ERROR";
                m_ErrorMsg2 = e.Message + " in " + e.StackTrace;
                mJobmap.JobMaps.Msg.PrintMsg(m_ErrorMsg1, m_ErrorMsg2, true);
            }

            return false;
        }

        /// <summary>
        /// Copies the axes of the given point indices into a new list in path order.
        /// </summary>
        private List<rAxes> GetPathValues(int[] path)
        {
            List<rAxes> pathValues = new List<rAxes>(path.Length);
            for (int ix = 0; ix < path.Length; ix++)
            {
                pathValues.Add(new rAxes(mPoints[path[ix]].axes));
            }
            return pathValues;
        }

        // returns true if a point or an edge of the path has a collision
        private bool HasCollisions(int[] path, int[] edges)
        {
            // Points are tested before edges, each from both ends inward, the middle one last for
            // odd counts: for five points the order is 0, 4, 1, 3, 2. Each edge is tested in
            // travel direction from path[id]. Results are stored in the flags so the next search
            // avoids them, and the method returns at the first collision.
            int Count = path.Length;
            int modulo = Count % 2;
            int id;
            for (int ix = 0; ix < Count / 2; ix++)
            {
                if (IsCollisionPoint(path[ix], true)) return true;
                if (IsCollisionPoint(path[Count - 1 - ix], true)) return true;
            }
            if (modulo == 1) if (IsCollisionPoint(path[Count / 2], true)) return true;
            Count = edges.Length;
            modulo = Count % 2;
            for (int ix = 0; ix < Count / 2; ix++)
            {
                id = ix;
                if (IsCollisionEdge(edges[id], path[id], true)) return true;
                id = Count - 1 - ix;
                if (IsCollisionEdge(edges[id], path[id], true)) return true;
            }
            if (modulo == 1)
            {
                id = Count / 2;
                if (IsCollisionEdge(edges[id], path[id], true)) return true;
            }
            return false;
        }

        // checks for collision on the given point (having index pointIndex)
        private bool IsCollisionPoint(int pointIndex, bool modifyCost = false)
        {
            // A point already known to collide marks all edges touching it as colliding both ways
            // again, which also covers edges added after its first check, such as smoothing
            // shortcuts. Otherwise the robot is set to the point's joint values and detection runs
            // with tolerances.
            rCfpPoint p = mPoints[pointIndex];
            if (p.CollisionCheck.HasFlag(eCollisionCheck.ForwardChecked))
            {
                if (!p.CollisionCheck.HasFlag(eCollisionCheck.ForwardCollision))
                {
                    return false; // point is collision free
                }
                else
                {
                    for (int ix = 0; ix <= p.LastEdgeIndex; ix++)
                    {
                        mEdges[p.EdgeIndices[ix]].CollisionCheck =
                            eCollisionCheck.ForwardChecked | eCollisionCheck.ForwardCollision |
                            eCollisionCheck.ReverseChecked | eCollisionCheck.ReverseCollision;
                    }
                    return true; // collision
                }
            }


            m_MotionTarget.SetAllJointValues(p.axes.axis);
            m_MotionTester.CurrentTarget = m_MotionTarget;
            NumberCollisionChecksPoints++;

            // A colliding point blocks every incident edge in both directions, so FindShortestPath
            // can neither reach nor leave it.
            if (DetectCollision(false, out var col, m_UseTolerance)) // collision
            {
                p.CollisionCheck = eCollisionCheck.ForwardChecked | eCollisionCheck.ForwardCollision;
                // set all incident edges as collision
                for (int ix = 0; ix <= p.LastEdgeIndex; ix++)
                {
                    mEdges[p.EdgeIndices[ix]].CollisionCheck =
                        eCollisionCheck.ForwardChecked | eCollisionCheck.ForwardCollision |
                        eCollisionCheck.ReverseChecked | eCollisionCheck.ReverseCollision;
                }
                return true;
            }
            p.CollisionCheck = eCollisionCheck.ForwardChecked;
            return false;
        }

        // checks for collision on the given edge (having index edgeIndex)
        private bool IsCollisionEdge(int edgeIndex, int startpointIndex, bool modifyCost = false)
        {
            // forward is true when travel starts at pointIndex1; any other start index counts as
            // reverse. A cached result for that direction is returned without testing.
            rCfpEdge e = mEdges[edgeIndex];
            bool forward = (e.pointIndex1 == startpointIndex);
            if (forward)
            {
                // computing forward path
                if (e.CollisionCheck.HasFlag(eCollisionCheck.ForwardChecked))
                {
                    if (e.CollisionCheck.HasFlag(eCollisionCheck.ForwardCollision))
                        return true; // collision
                    return false;
                }
            }
            else
            {
                // computing reverse path
                if (e.CollisionCheck.HasFlag(eCollisionCheck.ReverseChecked))
                {
                    if (e.CollisionCheck.HasFlag(eCollisionCheck.ReverseCollision))
                        return true; // collision
                    return false;
                }
            }

            int numTotalJoints = mSettings.JointData.JointCount;
            rCfpPoint p1 = mPoints[e.pointIndex1];
            m_MotionTarget1.SetAllJointValues(p1.axes.axis);
            rCfpPoint p2 = mPoints[e.pointIndex2];
            m_MotionTarget2.SetAllJointValues(p2.axes.axis);

            // The two end targets are added in travel order, so the interpolated motion matches
            // the direction the path uses.
            m_MotionInterpolator.ClearTargets();
            if (forward)
            {
                m_MotionInterpolator.AddTarget(m_MotionTarget1);
                m_MotionInterpolator.AddTarget(m_MotionTarget2);
            }
            else
            {
                m_MotionInterpolator.AddTarget(m_MotionTarget2);
                m_MotionInterpolator.AddTarget(m_MotionTarget1);
            }

            double time;
            int i;
            int divider = 2;
            // GetCycleTimeAt(1) is the time at which the second target is reached. Each round
            // halves step and tests its odd multiples, the times not yet tested. With cycle time
            // 1.0 and StepSize 0.2 the rounds test 0.5, then 0.25 and 0.75, then 0.125, 0.375,
            // 0.625 and 0.875, and stop once step is 0.125. The ends are not sampled, and a cycle
            // time at or below StepSize tests nothing.
            double cycleTime = m_MotionInterpolator.GetCycleTimeAt(1);
            double step = cycleTime;
            while (step > mSettings.StepSize)
            {
                step = cycleTime / divider;
                for (i = 1; i <= divider; i += 2)
                {
                    time = i * step;
                    m_MotionInterpolator.Interpolate(time, ref m_MotionTarget);
                    m_MotionTester.CurrentTarget = m_MotionTarget;

                    NumberCollisionChecksEdges++;
                    if (DetectCollision(false, out var col1, m_UseTolerance)) // collision
                    {
                        // Only the travel direction is flagged; the other direction keeps its own
                        // state.
                        if (forward)
                            e.CollisionCheck = e.CollisionCheck | eCollisionCheck.ForwardChecked | eCollisionCheck.ForwardCollision;
                        else
                            e.CollisionCheck = e.CollisionCheck | eCollisionCheck.ReverseChecked | eCollisionCheck.ReverseCollision;

                        return true;
                    }

                    // With i odd this pumps messages every fifth sample of a round, at i = 1, 11,
                    // 21 and so on.
                    if ((i - 1) % 10 == 0) Application.DoEvents();
                }
                divider = 2 * divider;
            }

            // No sample collided: this direction is marked checked and free.
            if (forward)
                e.CollisionCheck = e.CollisionCheck | eCollisionCheck.ForwardChecked;
            else
                e.CollisionCheck = e.CollisionCheck | eCollisionCheck.ReverseChecked;

            return false; // no collision found
        }

        /// <summary>
        /// Returns the index of an edge joining the two points, or -1. Both edge lists are
        /// ascending, so one pointer walks through the second list while the first is scanned, and
        /// an index found in both lists is an edge touching both points.
        /// </summary>
        private int findEdge(int pointIndex1, int pointIndex2)
        {
            int edgeIndex = -1;
            rCfpPoint p1 = mPoints[pointIndex1];
            int i_in_p2 = 0;
            for (int i_in_p1 = 0; i_in_p1 <= p1.LastEdgeIndex; i_in_p1++)
            {
                edgeIndex = p1.EdgeIndices[i_in_p1];
                rCfpPoint p2 = mPoints[pointIndex2];
                while (p2.EdgeIndices[i_in_p2] < edgeIndex && i_in_p2 < p2.LastEdgeIndex) i_in_p2++;
                if (p2.EdgeIndices[i_in_p2] == edgeIndex) // found matching edge
                {
                    return edgeIndex;
                }
            }
            return -1;
        }

        /// <summary>
        /// Tries to drop each interior point in favour of a direct collision-free connection
        /// between its neighbours. A successful removal is retried at the same index, since the
        /// next point has moved into it. Passes repeat until one leaves the length unchanged; the
        /// first comparison is against the original length, so at least two passes run.
        /// </summary>
        private void SmoothPath(ref int[] path, ref int[] edges)
        {
            bool tryAgain = true;
            int oldCount = path.Length;
            int passcounter = 1;

            DateTime startTime = DateTime.Now;

            while (tryAgain)
            {
                passcounter = 1;
                while (passcounter < path.Length - 1)
                {
                    while (smoothPoint(passcounter, ref path, ref edges))
                    {
                        DateTime t2 = DateTime.Now;

                        Progress?.Invoke(this, TxtSmoothPass(passcounter, t2 - startTime, 0));
                        Application.DoEvents();
                    }
                    passcounter++;
                }
                // For paths of two or more points the inner loop ends with passcounter at
                // path.Length - 1, so this leaves path.Length - 2, the measure compared between
                // passes.
                passcounter--; // set to last element

                // Six points with two removed in the first pass give 2 against 6, so another pass
                // runs; if it removes nothing, 2 equals 2 and smoothing ends.
                tryAgain = (oldCount != passcounter); // try again if something has been smoothed
                oldCount = passcounter;
            }

            DateTime endTime = DateTime.Now;
            Progress?.Invoke(this, TxtSmoothPass(passcounter, endTime - startTime, 0));
            Application.DoEvents();
        }

        // smoothes point Point[Index] via ::removePoint
        private bool smoothPoint(int Index, ref int[] path, ref int[] edges)
        {
            // Only interior points can be removed; the first and last never change.
            if ((Index > 0) && (Index < path.Length - 1))
            {
                int prevIndex = path[Index - 1];
                int nextIndex = path[Index + 1];

                // Verhindert das glätten zwischen Segmenten die sich in einer externen Achse unterscheiden.
                if (mSettings.ExcludeExternalAxesSmoothing && CheckExternalAxesValueChanged(mPoints[prevIndex].axes, mPoints[nextIndex].axes))
                {
                    // When the neighbours differ in an external axis, the point is kept unless
                    // both adjacent segments also change an external axis, so a point that
                    // separates external-axis motion from pure robot motion survives.
                    if ( !CheckExternalAxesValueChanged(mPoints[prevIndex].axes, mPoints[path[Index]].axes) || !CheckExternalAxesValueChanged(mPoints[path[Index]].axes, mPoints[nextIndex].axes))
                    {
                        return false;
                    }
                }

                // An existing edge between the neighbours is reused with its cached flags; if it
                // is known to collide in this direction, no new edge is tried.
                int newEdgeIndex = findEdge(prevIndex, nextIndex);
                if (newEdgeIndex != -1)
                {
                    if (!IsCollisionEdge(newEdgeIndex, prevIndex))
                    {
                        removePoint(Index, ref path, ref edges, newEdgeIndex);
                        return true;
                    }
                }
                else // make new edge because neighbours are often different
                {
                    // The shortcut edge is added to the graph for good, with prevIndex as
                    // pointIndex1, and is checked forward from prevIndex; it stays in the graph
                    // even when it collides.
                    rCfpEdge edge = new CollisionFreePath.rCfpEdge();
                    edge.CollisionCheck = 0;
                    edge.cost = Distance(mPoints[prevIndex].axes, mPoints[nextIndex].axes);
                    edge.pointIndex2 = nextIndex;
                    edge.pointIndex1 = prevIndex;
                    // compute weight  
                    addEdge(edge);
                    newEdgeIndex = mEdgesLastIndex;
                    if (!IsCollisionEdge(newEdgeIndex, prevIndex))
                    {
                        removePoint(Index, ref path, ref edges, newEdgeIndex);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Compares the axes from JointCountRobot up to the length of the first array, so only
        /// external axes count; a difference above 0.001 is a change.
        /// </summary>
        private bool CheckExternalAxesValueChanged(rAxes startaxes, rAxes endaxes)
        {
            for (int i = mSettings.JointData.JointCountRobot; i < startaxes.axis.Length; i++)
                {
                if (Math.Abs(startaxes.axis[i] - endaxes.axis[i]) > 0.001)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Requires 0 &lt; Index &lt; path.Length - 1. Builds arrays one shorter without
        /// path[Index], with the two edges around it replaced by newEdgeIndex. Path a, b, c, d with
        /// edges ab, bc, cd and Index 1 gives a, c, d with edges newEdgeIndex, cd; earlier writes
        /// to etemp[Index - 1] are overwritten by the last assignment.
        /// </summary>
        private void removePoint(int Index, ref int[] path, ref int[] edges, int newEdgeIndex)
        {
            int Count = path.Length;
            int[] ptemp = new int[Count - 1];
            int[] etemp = new int[Count - 2];
            for (int i = 0; i < Index; i++)
            {
                ptemp[i] = path[i];
                etemp[i] = edges[i];
            }
            for (int i = Index + 1; i < Count; i++)
            {
                ptemp[i - 1] = path[i];
                etemp[i - 2] = edges[i - 1];
            }
            etemp[Index - 1] = newEdgeIndex;

            path = ptemp;
            edges = etemp;
        }

        /// <summary>
        /// Inserts interpolated configurations so that consecutive points are at most
        /// MaxTimeBetweenPtps apart in motion time; a value at or below 0 turns this off. All path
        /// points are loaded as one PTP motion, and segment i runs from the cycle time of target i
        /// - 1 to that of target i.
        /// </summary>
        private void resamplePath(ref List<rAxes> path)
        {
            if (mSettings.MaxTimeBetweenPtps <= 0)
                return;

            IMotionInterpolator motionInterpolator = m_MotionInterpolator;
            motionInterpolator.ClearTargets();
            int Count = mSettings.JointData.JointCount;
            IMotionTarget mt = m_MotionTarget;
            mt.MotionType = MotionType.PTP;
            mt.UseJointValues = true;
            for (int i = 0; i < path.Count; i++)
            {
                mt.SetAllJointValues(path[i].axis);
                motionInterpolator.AddTarget(mt);
            }
            double time = 0;

            List<rAxes> tempPath = new List<rAxes>();
            tempPath.Add(path[0]); // start
            time = 0;
            for (int i = 1; i < path.Count; i++)
            {
                double cycleTimeAt = motionInterpolator.GetCycleTimeAt(i);
                // num is the count of evenly spaced points inserted in the segment. Segment time
                // 1.0 and limit 0.3 give Ceiling(3.33) - 1 = 3 points at 0.25, 0.5 and 0.75 after
                // its start.
                int num = (int)Math.Ceiling((cycleTimeAt - time) / mSettings.MaxTimeBetweenPtps) - 1;
                num = (num < 0) ? 0 : num;
                double timeStep = (cycleTimeAt - time) / (1 + num);
                // Segments that change an external axis get no inserted points when
                // ExcludeExternalAxesSmoothing is on.
                if (mSettings.ExcludeExternalAxesSmoothing && CheckExternalAxesValueChanged(path[i-1], path[i]))
                {
                    num = 0;
                }
                for (int j = 1; j <= num; j++)
                {
                    motionInterpolator.Interpolate(time + j * timeStep, ref mt);
                    rAxes newAxes = new rAxes(mt.GetAllJointValues());
                    // Poses within 10 of the stretched A3 angle are left out, so a segment can end
                    // up with fewer than num inserted points.
                    if (CheckZeroTolerance2(newAxes.axis))
                        tempPath.Add(newAxes);
                }
                tempPath.Add(path[i]);
                time = cycleTimeAt;
            }
            path = tempPath;
        }

        /// <summary>
        /// Search loop behind CalculateCFP: find a shortest path in the graph, check it, and repeat
        /// with updated collision flags until a path passes, no path is left, StopCalculating is
        /// set or the timeout is reached. On success the path is smoothed if enabled, turned into
        /// axes and resampled; otherwise false is returned with m_ErrorMsg1 set. Needs the targets,
        /// interpolator and tester created by the caller.
        /// </summary>
        private bool FindCfpPath(ref List<rAxes> path)
        {
            bool colFree;
            int[] Path;
            int[] Edges;

            int iNumIter = 0;

            NumberCollisionChecksEdges = 0;
            NumberCollisionChecksPoints = 0;
            TimeInCollisionChecking = new TimeSpan();
            TimeInPathFinding = new TimeSpan();

            Stopwatch SWatch = new Stopwatch();
            Stopwatch SWatch1 = new Stopwatch();

            Stopwatch progressClock = new Stopwatch();
            // Equal start and end indices give a one-point path without any collision check.
            if (mStartPointIndex == mEndPointIndex)
            {
                Path = new int[1];
                Path[0] = mStartPointIndex;
                path = GetPathValues(Path);
                mBusyCalculating = false;
                return true;
            }

            // Prepares the detector lists for the active detector names; ClearLists in the finally
            // block undoes this on every exit from the try.
            m_Collisions.setupLists(mSettings.ActiveCollisionDetectorNames, true);
            progressClock.Start();
            colFree = true;
            try
            {

                // add bounding boxes around the environment components
                AddBoundingBoxes(startpoint, endPoint);

                // override tolerance from settings with calculated values
                SetTolerance2(startpoint, endPoint);

                // colFree here means the graph still had a path; a failed search ends the loop
                // with ERR_CFP_NO_SOLUTION_FOUND.
                while (colFree)
                {

                    // Progress text is refreshed only when more than 10 ms have passed since the
                    // last refresh.
                    if (progressClock.ElapsedMilliseconds > 10)
                    {
                        Progress?.Invoke(this, TxtFirstPass(iNumIter, TimeInPathFinding, TimeInCollisionChecking));
                        Application.DoEvents();
                        progressClock.Restart();
                    }

                    bool timeout = false;
                    // The stopwatches are started and stopped around each phase without reset, so
                    // Elapsed sums all iterations; the timeout, in seconds, compares search plus
                    // checking time only, not smoothing or message handling.
                    if (mSettings.Timeout > 0)
                    {
                        timeout = (TimeInPathFinding + TimeInCollisionChecking).TotalSeconds > mSettings.Timeout;
                    }
                    if (StopCalculating)
                    {
                        m_ErrorMsg1 = "ERR_CFP_NO_SOLUTION_FOUND_ABORTED";
                        return false;
                    }
                    if (timeout)
                    {
                        m_ErrorMsg1 = "ERR_CFP_NO_SOLUTION_FOUND_TIMEOUT";
                        return false;
                    }
                    SWatch.Start();
                    colFree = FindShortestPath(out Path, out Edges);
                    SWatch.Stop();
                    TimeInPathFinding = SWatch.Elapsed;

                    if (colFree) //solution in graph
                    {
                        SWatch1.Start();
                        bool hasCollision = HasCollisions(Path, Edges);
                        SWatch1.Stop();
                        TimeInCollisionChecking = SWatch1.Elapsed;

                        if (!hasCollision)
                        {
                            Application.DoEvents();
                            if (mSettings.DoSmoothing) SmoothPath(ref Path, ref Edges);
                            path = GetPathValues(Path);
                            resamplePath(ref path);
                            return true;
                        }
                    }
                    iNumIter++;
                }
            }
            finally
            {
                // Runs on every exit, including stop, timeout and exceptions.
                m_Collisions.ClearLists();

                // always delete bounding boxes
                ClearBoundingBoxes();
            }

            m_ErrorMsg1 = "ERR_CFP_NO_SOLUTION_FOUND";
            return false;
        }

        /// <summary>
        /// Builds the roadmap, adds start then end, creates the interpolator, three PTP joint
        /// targets and the motion tester, and runs FindCfpPath. Returns true with the path from
        /// start to end on success; otherwise false with the error key in ErrorMsg1 and, for
        /// unexpected exceptions, details in ErrorMsg2. The finally block releases tester,
        /// interpolator and targets and frees the graph even when an exception escapes.
        /// </summary>
        public bool CalculateCFP(rAxes newStartPoint, rAxes newEndPoint, out List<rAxes> path, out string ErrorMsg1, out string ErrorMsg2)
        {
            bool success = false;
            path = new List<rAxes>();
            StopCalculating = false;
            if (!mInitialized)
                Initialize();

            m_ErrorMsg1 = "";
            m_ErrorMsg2 = "";

            // Publishes a BeginInteractionMessage through the Caliburn.Micro event aggregator
            // before any work starts.
            IEventAggregator eventAggregator = Caliburn.Micro.IoC.Get<IEventAggregator>();
            eventAggregator.Publish(new BeginInteractionMessage());

            try
            {
                // While set, the CfpSettings setter refuses new settings.
                mBusyCalculating = true;
                mStartPointAxes = newStartPoint;
                mEndPointAxes = newEndPoint;
                CreateNewPoints();

                // The end is set after the start so it is the last point in mPoints and so its
                // setter adds the direct start-end edge.
                if (mPointsCreated)
                {
                    startpoint = newStartPoint;
                    endPoint = newEndPoint;
                }
                if (!mPointsCreated)
                {
                    ErrorMsg1 = m_ErrorMsg1;
                    ErrorMsg2 = m_ErrorMsg2;
                    return false;
                }
                // Grid generation pumps UI messages, so a stop request may already have arrived.
                if (StopCalculating)
                {
                    ErrorMsg1 = "ERR_CFP_NO_SOLUTION_FOUND_ABORTED";
                    ErrorMsg2 = "";
                    return false;
                }


                // Created only after the graph exists; AddBoundingBoxes, SetTolerance2 and the
                // collision checks in FindCfpPath all use these targets and the tester.
                mRobot = mJobmap.Robot.robot;
                mKrc = mJobmap.Robot.Controller;
                m_MotionInterpolator = mKrc.CreateMotionInterpolator();
                m_MotionTarget = mKrc.CreateTarget();
                m_MotionTarget.MotionType = MotionType.PTP;
                m_MotionTarget.UseJointValues = true;

                m_MotionTarget1 = mKrc.CreateTarget();
                m_MotionTarget1.MotionType = MotionType.PTP;
                m_MotionTarget1.UseJointValues = true;

                m_MotionTarget2 = mKrc.CreateTarget();
                m_MotionTarget2.MotionType = MotionType.PTP;
                m_MotionTarget2.UseJointValues = true;
                m_MotionTester = mJobmap.Robot.MotionTester;

                success = FindCfpPath(ref path);
                ErrorMsg1 = m_ErrorMsg1;
                ErrorMsg2 = m_ErrorMsg2;

                // Jobmap output of statistics
                mJobmap.JobMaps.Msg.PrintMsg("Time in path:" + TimeInPathFinding);
                mJobmap.JobMaps.Msg.PrintMsg("Time in collision:" + TimeInCollisionChecking);
                mJobmap.JobMaps.Msg.PrintMsg("# col checks point: " + NumberCollisionChecksPoints);
                mJobmap.JobMaps.Msg.PrintMsg("# col checks edges: " + NumberCollisionChecksEdges);
            }
            finally
            {
                // release tester
                if (m_MotionTester != null)
                {
                    mJobmap.Robot.ReleaseMotiontester();
                }
                m_MotionTester = null;

                // Each object is disposed only when it exists and is still valid.
                if (m_MotionInterpolator != null && m_MotionInterpolator.IsValid)
                    m_MotionInterpolator.Dispose();
                m_MotionInterpolator = null;

                if (m_MotionTarget != null && m_MotionTarget.IsValid)
                    m_MotionTarget.Dispose();
                m_MotionTarget = null;

                if (m_MotionTarget1 != null && m_MotionTarget1.IsValid)
                    m_MotionTarget1.Dispose();
                m_MotionTarget1 = null;

                if (m_MotionTarget2 != null && m_MotionTarget2.IsValid)
                    m_MotionTarget2.Dispose();
                m_MotionTarget2 = null;

                mRobot = null;
                mKrc = null;

                // free memory
                mPoints = null;
                mEdges = null;
                mPointsCreated = false;
                // Cleared last so settings can change again once the calculation is over.
                mBusyCalculating = false;
            }

            return success;
        }

        /// <summary>
        /// True for a non-null list with at least one entry.
        /// </summary>
        private bool IsValidAxesArray(List<rAxes> axesArray)
        {
            return axesArray != null && axesArray.Count > 0;
        }

        #endregion calculation

        #region tools

        /// <summary>
        /// Moves a roadmap point off two joint values: an A3 closer than 10 to m_A3Stretched is
        /// pushed to exactly 10 away on its own side, and any robot joint with magnitude below 0.5
        /// is set to 0.5 with its sign, 0 going to +0.5. With m_A3Stretched 5.7, A3 = 8 becomes
        /// 15.7 and A1 = -0.2 becomes -0.5. External axes are left alone by the second rule.
        /// </summary>
        private void checkZeroTolerance(ref rCfpPoint Point)
        {
            double absVal;
            const double minVal = 0.5;

            rAxes l_point = Point.axes;
            // Rough hack!
            if (Math.Abs(l_point.axis[2] - m_A3Stretched) < 10.0)
            {
                // A3 is not allowed to close to singularity; Small movement can lead to a big movement --> Colision
                if (l_point.axis[2] > m_A3Stretched)
                {
                    l_point.axis[2] = m_A3Stretched + 10.0;
                }
                else
                {
                    l_point.axis[2] = m_A3Stretched - 10.0;
                }
            }

            for (int i = 0; i < mSettings.JointData.JointCountRobot; i++)
            {
                absVal = Math.Abs(l_point.axis[i]);
                if (absVal < minVal)
                {
                    if (l_point.axis[i] < 0.0)
                        l_point.axis[i] = -minVal;
                    else
                        l_point.axis[i] = minVal;
                }
            }
        }

        /// <summary>
        /// Computes the A3 angle in degrees at which the arm is stretched, as atan2 of the joint 3
        /// offset over the summed link lengths 3 and 4. Offset 100 with lengths summing to 1000
        /// gives about 5.71. Needs the job map's robot, which Initialize checks before calling.
        /// </summary>
        private void initZeroTolerance2()
        {
            double linklenght3 = CmoRobotViewModel.FindLinkLength3(mJobmap.Robot.robot);
            double linklenght4 = CmoRobotViewModel.FindLinkLength4(mJobmap.Robot.robot);

            double offset3 = CmoRobotViewModel.FindJointOffset3(mJobmap.Robot.robot);

            double d_2 = linklenght3 + linklenght4;

            m_A3Stretched = Math.Atan2(offset3, d_2) * 180.0 / Math.PI;

        }

        // true = ok; false == A3 stretched
        private bool CheckZeroTolerance2(double[] axes)
        {
            // The comparison is strict, so a pose exactly 10 away counts as stretched.
            return (Math.Abs(axes[2] - m_A3Stretched) > 10.0);
        }

        /// <summary>
        /// Weighted Euclidean distance over all joints: the square root of the sum of Weight times
        /// squared difference. Differences 3 and 4 with weights 1 give 5; weight 4 on the first
        /// gives about 7.21. Used for edge costs, nearest neighbours and the A* heuristic.
        /// </summary>
        private double Distance(rAxes p1, rAxes p2)
        {
            double val;
            double w = 0;
            for (int ix = mSettings.JointData.JointCount, j = 0; j < ix; j++)
            {
                val = p2.axis[j] - p1.axis[j];
                w += val*val*mSettings.JointData.Joints[j].Weight;
            }
            return Math.Sqrt(w);
        }

        #endregion tools

        #region progress bar strings

        /// <summary>
        /// Three-line progress text: iteration number, cumulative search time and cumulative
        /// collision-check time in seconds.
        /// </summary>
        private string TxtFirstPass(int NumIter, TimeSpan CalcPathTime, TimeSpan CalcCollTime)
        {
            return m_str_Step + " " + Strings.Long0(NumIter) + Environment.NewLine +
                   m_str_Search + " " + Strings.Output(CalcPathTime.TotalSeconds, 3) + " [s] " + Environment.NewLine +
                   m_str_ColCheck + " " + Strings.Output(CalcCollTime.TotalSeconds, 3) + " [s] ";
        }

        /// <summary>
        /// Same layout for smoothing; SmoothPath passes 0 as the collision time.
        /// </summary>
        private string TxtSmoothPass(int NumPoint, TimeSpan CalcSmoothTime, double CalcCollTime)
        {
            return m_str_Point + " " + Strings.Long0(NumPoint) + Environment.NewLine +
                   m_str_Smoothing + " " + Strings.Output(CalcSmoothTime.TotalSeconds, 3) + " [s] " + Environment.NewLine +
                   m_str_ColCheck + " " + Strings.Output(CalcCollTime, 3) + " [s] ";
        }

        #endregion progress bar strings

        #region Bounding Boxes

        /// <summary>
        /// Gives environment components enlarged block features around their nodes, skipping
        /// components with an empty or Robot token, names starting with EnvBox and components whose
        /// node tree holds the job map's component; a BoundingBoxOffset at or below 0 disables
        /// boxes. Then, with the robot at the start pose and again at the end pose, collisions
        /// shrink or remove the boxes involved, so the boxes do not block the start or end.
        /// </summary>
        private void AddBoundingBoxes(rAxes startpointAxes, rAxes endpointAxes)
        {

            if (mSettings.BoundingBoxOffset <= 0) return;


            var components = mJobmap.JobMaps.LANDALIASim.World.Components;
            foreach (var comp in components)
            {
                var tok = cksTokens.GetToken(comp);
                var name = comp.Name;
                if (tok == "Robot" || tok == "" || name.StartsWith("EnvBox") || IsParentOfRobot(comp.RootNode)) continue;

                // Create Bounding Boxes
                AddBBoxNodeLevel(comp, mSettings.BoundingBoxOffset, 1);
            }

            bool repeat = true;
            ICollisionRecord col;

            // start a loop that checks collisions and makes the bounding boxes smaller until no collisions.
            m_MotionTarget.SetAllJointValues(startpointAxes.axis);
            m_MotionTester.CurrentTarget = m_MotionTarget;
            mJobmap.JobMaps.LANDALIASim.Simulation.Update();

            // Each collision calls ResizeOrDestroyBBox on node A's component and, only if that had
            // no box, on node B's; the loop ends when nothing collides or neither carries a box,
            // meaning real geometry collides. Offset 100 becomes 50 on the first resize, 33.3 on
            // the second, and the third removes the box. Detection here ignores tolerances.
            while (repeat && DetectCollision(false, out col))
            {
                if (col != null && !ResizeOrDestroyBBox(col.NodeA.Component) && !ResizeOrDestroyBBox(col.NodeB.Component))
                    repeat = false;
            }

            repeat = true;

            // start a loop that checks collisions and makes the bounding boxes smaller until no collisions.
            m_MotionTarget.SetAllJointValues(endpointAxes.axis);
            m_MotionTester.CurrentTarget = m_MotionTarget;
            while (repeat && DetectCollision(false, out col))
            {
                if (col != null && !ResizeOrDestroyBBox(col.NodeA.Component) && !ResizeOrDestroyBBox(col.NodeB.Component))
                    repeat = false;
            }

            return;
        }


        // CollisionTolerance
        private void SetTolerance2(rAxes startpointAxes, rAxes endpointAxes)
        {

            // Starts from the tolerance configured for each active detector choice. With
            // UseTolerance on, the closest distances at the start and end poses replace it with
            // half the smaller of the two, also written back into the settings: 40 at start and 24
            // at end give 12. Detectors reported without an active choice are added with that
            // value.
            m_cd_tolerance = new Dictionary<ICollisionDetector, double>();
            foreach (var cdc in mSettings.CollisionDetectorChoices)
            {
                if (cdc.Active)
                {
                    var cd = m_Collisions.m_ActiveCollisionDetectors.Where(x => x.Name == cdc.Name).FirstOrDefault();
                    m_cd_tolerance.Add(cd, cdc.Tolerance);
                }
            }

            if (!mSettings.UseTolerance)
                return;

            m_MotionTarget.SetAllJointValues(startpointAxes.axis);
            m_MotionTester.CurrentTarget = m_MotionTarget;
            mJobmap.JobMaps.LANDALIASim.Simulation.Update();
            var resultsAtStart = m_Collisions.initClosest(false);
            m_MotionTarget.SetAllJointValues(endpointAxes.axis);
            m_MotionTester.CurrentTarget = m_MotionTarget;
            mJobmap.JobMaps.LANDALIASim.Simulation.Update();
            var resultsAtEnd = m_Collisions.initClosest(false);

            foreach (var r in resultsAtStart)
            {
                var minValue = Math.Min(r.Value, resultsAtEnd[r.Key]);
                if (m_cd_tolerance.ContainsKey(r.Key))
                {
                    m_cd_tolerance[r.Key] = minValue / 2.0;
                    mSettings.CollisionDetectorChoices[r.Key.Name].Tolerance = minValue / 2.0;
                }
                else
                {
                    m_cd_tolerance.Add(r.Key, minValue / 2.0);
                }

            }

        }

        /// <summary>
        /// Collision helper bound to the job map, created in Initialize; its detector lists are set
        /// up per calculation and cleared afterwards.
        /// </summary>
        private Collisions m_Collisions;
        /// <summary>
        /// Per-detector tolerance passed to detection when tolerances are used; rebuilt by
        /// SetTolerance2 and cleared together with the boxes.
        /// </summary>
        private Dictionary<ICollisionDetector, double>  m_cd_tolerance;

        /// <summary>
        /// Runs the helper's detection, passing the per-detector tolerances only when useTolerance
        /// is true; cr receives the collision record.
        /// </summary>
        private bool DetectCollision(bool bshowCollision, out ICollisionRecord cr, bool useTolerance = false)
        {
            if (!useTolerance)
                return m_Collisions.Detect(bshowCollision, out cr);
            else
                return m_Collisions.Detect(bshowCollision, out cr, m_cd_tolerance);

        }

        /// <summary>
        /// True when the node or any node below it belongs to the job map's component;
        /// AddBoundingBoxes gives such components no boxes.
        /// </summary>
        private bool IsParentOfRobot(ISimNode node)
        {
            if (node.Component == mJobmap.Component) return true;
            foreach (var child in node.Children)
            {
                if (IsParentOfRobot(child)) return true;
            }
            return false;
        }

        // free all jobmap bounding boxes
        private void ClearBoundingBoxes()
        {
            // Drops the tolerances too, then removes boxes from every world component, whether it
            // got one or not, and requests a render.
            m_cd_tolerance?.Clear();

            var components = mJobmap.JobMaps.LANDALIASim.World.Components;
            foreach (var comp in components)
            {
                DestroyBBox(comp);
            }
            mJobmap.JobMaps.RenderService.RequestRender();
        }

        /// <summary>
        /// Builds boxes for the component's nodes with the given offset and replaces the try-count
        /// property with tries; the property's presence marks the component as boxed for
        /// ResizeOrDestroyBBox and DestroyBBox.
        /// </summary>
        private void AddBBoxNodeLevel(ISimComponent Comp, double offset, int tries)
        {
            AddBBoxNodeIter(Comp.RootNode, Comp.Name, offset);
            if (cksTokens.HasProperty(Comp, C_BBOX_PROP))
            {
                Comp.DeleteProperty(Comp.GetProperty(C_BBOX_PROP));
            }
            var prop = Comp.CreateProperty(typeof(int), PropertyConstraintType.Required, C_BBOX_PROP);
            prop.Value = tries;
            Comp.Rebuild();
        }

        /// <summary>
        /// Adds a block feature to each node that has features and a non-degenerate bound box,
        /// enlarged by offset on every side: its origin is the box's minimum corner minus offset,
        /// each size twice the half diagonal plus twice the offset. Centre X 0, half X 50 and
        /// offset 10 put the origin at -60 with length 120. Recursion follows only child nodes of
        /// the same component.
        /// </summary>
        private void AddBBoxNodeIter(ISimNode node, string CompName, double offset)
        {
            if (node.RootFeature.ChildCount > 0)
            {
                Vector3 c = node.BoundBox.Center;
                Vector3 h = node.BoundBox.HalfDiagonal;
                Matrix mtx = Matrix.Identity;
                // Returning here also skips this node's children.
                if (h.LengthSquared < 0.001) return;
                mtx.Px = c.X - h.X - offset;
                mtx.Py = c.Y - h.Y - offset;
                mtx.Pz = c.Z - h.Z - offset;

                IFeature feat = node.RootFeature.CreateFeature<IBlockFeature>(false);
                // Sizes are written as invariant-culture strings.
                feat.GetProperty("Height").Value = (2.0 * h.Z + 2.0 * offset).ToString(IC);
                feat.GetProperty("Length").Value = (2.0 * h.X + 2.0 * offset).ToString(IC);
                feat.GetProperty("Width").Value = (2.0 * h.Y + 2.0 * offset).ToString(IC);
                feat.TransformationInReference = mtx;
                feat.Name = C_BBOX_NAME + node.Name;
            }
            foreach (var child in node.Children)
            {
                if (string.Equals(child.Component.Name, CompName))
                {
                    AddBBoxNodeIter(child, CompName, offset);
                }
            }
        }

        /// <summary>
        /// Returns false when the component is null or carries no box property, telling
        /// AddBoundingBoxes the collision is not caused by its box. Otherwise the boxes are removed
        /// and, while the raised try count stays within C_BBOX_MAXTRIES, rebuilt with
        /// BoundingBoxOffset divided by that count; true is returned either way.
        /// </summary>
        private bool ResizeOrDestroyBBox(ISimComponent Comp)
        {
            bool ret = false;
            if (Comp == null) return ret;
            if (!cksTokens.HasProperty(Comp, C_BBOX_PROP)) return ret;
            int tries = (int)Comp.GetProperty(C_BBOX_PROP).Value;
            tries++;
            ret = DestroyBBox(Comp);
            if (tries > C_BBOX_MAXTRIES) return ret;
            AddBBoxNodeLevel(Comp, mSettings.BoundingBoxOffset/tries, tries);
            return ret;
        }

        /// <summary>
        /// Deletes the box features on all of the component's nodes, then removes the try-count
        /// property and updates the component; returns false when the property was missing, though
        /// features are still deleted.
        /// </summary>
        private bool DestroyBBox(ISimComponent Comp)
        {
            if (Comp == null) return false;
            DestroyBBoxIter(Comp.RootNode, Comp.Name);
            if (!cksTokens.HasProperty(Comp, C_BBOX_PROP)) return false;
            Comp.DeleteProperty(Comp.GetProperty(C_BBOX_PROP));
            Comp.Update();
            return true;
        }

        private bool DestroyBBoxIter(ISimNode node, string CompName)
        {
            Destroy1NodeBBox(node);
            foreach (var child in node.Children)
            {
                if (string.Equals(child.Component.Name, CompName))
                {
                    DestroyBBoxIter(child, CompName);
                }
            }
            return true;
        }

        /// <summary>
        /// Iterates backwards because deleting a feature shifts the indices of the features after
        /// it.
        /// </summary>
        private void Destroy1NodeBBox(ISimNode node)
        {
            for (int ix = node.RootFeature.ChildCount - 1; ix >= 0; ix--)
            {
                IFeature feat = node.RootFeature.Children[ix];
                if (feat.Name.StartsWith(C_BBOX_NAME))
                {
                    feat.Delete();
                }
            }
        }

        #endregion Bounding Boxes

        /// <summary>
        /// Prints one line with A1, A2 and so on and each joint value, tab-separated, under the
        /// given message name.
        /// </summary>
        private void printAxes(ref string name, ref rAxes axes)
        {
            string value = "";
            for (int i = 0; i < mSettings.JointData.JointCount; i++)
            {
                value += "A" + (i + 1).ToString() + ": " + Strings.Output(axes.axis[i], 3) + "\t";
            }
            mJobmap.JobMaps.Msg.PrintMsg(name, value);
        }

        /// <summary>
        /// Checks an existing axes path against the current scene: after the same setup as
        /// CalculateCFP, with boxes and tolerances taken from the first and last point, it tests
        /// every point and then every consecutive segment, stopping at the first collision. Returns
        /// true only when nothing collides, and false for a null or empty path. These tests cache
        /// nothing and update the simulation before each detection.
        /// </summary>
        public bool VerifyPath(List<rAxes> path)
        {
            bool success = false;

            if (!(IsValidAxesArray(path)))
            {
                return success;
            }

            mRobot = mJobmap.Component;
            mKrc = mJobmap.Robot.Controller;
            m_MotionInterpolator = mKrc.CreateMotionInterpolator();
            m_MotionTarget = mKrc.CreateTarget();
            m_MotionTarget.MotionType = MotionType.PTP;
            m_MotionTarget.UseJointValues = true;

            m_MotionTarget1 = mKrc.CreateTarget();
            m_MotionTarget1.MotionType = MotionType.PTP;
            m_MotionTarget1.UseJointValues = true;

            m_MotionTarget2 = mKrc.CreateTarget();
            m_MotionTarget2.MotionType = MotionType.PTP;
            m_MotionTarget2.UseJointValues = true;
            m_MotionTester = mJobmap.Robot.MotionTester;

            mBusyCalculating = true;

            NumberCollisionChecksEdges = 0;
            NumberCollisionChecksPoints = 0;
            TimeInCollisionChecking = new TimeSpan();
            TimeInPathFinding = new TimeSpan();

            StopCalculating = false;

            DateTime t0 = DateTime.Now;
            DateTime t2 = DateTime.Now;

            t0 = DateTime.Now;

            m_Collisions.setupLists(mSettings.ActiveCollisionDetectorNames, true);

            // add bounding boxes and set tolerances at start and end of path
            AddBoundingBoxes(path[0], path[path.Count-1]);
            SetTolerance2(path[0], path[path.Count-1]);

            bool isCollision = false;
            for (int ixd = 0; ixd < path.Count; ixd++)
            {
                if (IsCollisionPoint2(path[ixd]))
                {
                    isCollision = true;
                    break;
                }
                else
                {
                    Progress?.Invoke(this, m_str_ColCheck + Strings.Double3((DateTime.Now - t0).TotalSeconds) + " s");
                }
            }
            Application.DoEvents();

            if (!isCollision)
            {
                for (int ixd = 0; ixd < path.Count - 1; ixd++)
                {
                    if (IsCollisionEdge2(path[ixd], path[ixd + 1]))
                    {
                        isCollision = true;
                        break;
                    }
                    else
                    {
                        Progress?.Invoke(this, m_str_ColCheck + (DateTime.Now - t0).TotalSeconds.ToString());
                        Application.DoEvents();
                    }
                }
            }
            DateTime t3 = DateTime.Now;
            // t2 is taken at the start, so this adds the whole verification time.
            TimeInCollisionChecking += (t3 - t2);
            success = !isCollision;

            mBusyCalculating = false;

            m_Collisions.ClearLists();

            // always delete bounding boxes
            ClearBoundingBoxes();

            // release tester
            mJobmap.Robot.ReleaseMotiontester();
            m_MotionTester = null;
            
            m_MotionInterpolator.Dispose(); 
            m_MotionInterpolator = null;

            m_MotionTarget.Dispose();
            m_MotionTarget = null;

            m_MotionTarget1.Dispose();
            m_MotionTarget1 = null;

            m_MotionTarget2.Dispose();
            m_MotionTarget2 = null;

            mRobot = null;
            mKrc = null;

            return success;
        }

        /// <summary>
        /// Uncached point test for VerifyPath: sets the pose, updates the simulation and runs
        /// detection with m_UseTolerance.
        /// </summary>
        private bool IsCollisionPoint2(rAxes Point)
        {
            // Set Point to model
            m_MotionTarget.MotionType = MotionType.PTP;
            m_MotionTarget.UseJointValues = true;
            m_MotionTarget.SetAllJointValues(Point.axis);
            m_MotionTester.CurrentTarget = m_MotionTarget;
            mJobmap.JobMaps.LANDALIASim.Simulation.Update();

            // Check for collision
            NumberCollisionChecksPoints++;

            return DetectCollision(false, out var col, m_UseTolerance);
        }

        /// <summary>
        /// Uncached edge test from Point1 to Point2 with the same bisection sampling as
        /// IsCollisionEdge, returning at the first colliding sample; it also pumps messages after
        /// each round.
        /// </summary>
        private bool IsCollisionEdge2(rAxes Point1, rAxes Point2)
        {

            int numTotalJoints = mSettings.JointData.JointCount;
            m_MotionTarget1.SetAllJointValues(Point1.axis);
            m_MotionTarget2.SetAllJointValues(Point2.axis);
            m_MotionInterpolator.ClearTargets();
            m_MotionInterpolator.AddTarget(m_MotionTarget1);
            m_MotionInterpolator.AddTarget(m_MotionTarget2);
            double time;
            double cycleTime = m_MotionInterpolator.GetCycleTimeAt(1);
            double step = cycleTime;
            int divider = 2;
            while (step > mSettings.StepSize)
            {
                step = cycleTime / divider;
                for (int i = 1; i <= divider; i += 2)
                {
                    time = i * step;
                    m_MotionInterpolator.Interpolate(time, ref m_MotionTarget);
                    m_MotionTester.CurrentTarget = m_MotionTarget;
                    mJobmap.JobMaps.LANDALIASim.Simulation.Update();

                    NumberCollisionChecksEdges++;
                    if (DetectCollision(false, out var col, m_UseTolerance)) // collision
                        return true;
                    

                    if ((i - 1) % 10 == 0) Application.DoEvents();
                }
                Application.DoEvents();
                divider = 2 * divider;
            }
            return false; // no collision found
        }

        /// <summary>
        /// Reads joint values from the attributes of the node's Position child: A1 to A6 go to
        /// indices 0 to 5, E1 to E6 to 6 to 11, other attributes are ignored and missing ones keep
        /// the value the new rAxes has. Returns false when the node or its Position child is
        /// missing. XmlConvert parses the XML number format, and a bad value throws to the caller.
        /// </summary>
        private bool getAxesFromPtpCommand(XmlNode xmlNode, out rAxes outAxes)
        {

            outAxes = new rAxes(mJobmap.Robot.Joints.Count);
            bool isOk = false;
            if (xmlNode == null)
            {
                return isOk;
            }
            XmlNode positionNode = xmlNode.SelectSingleNode("Position");
            if (positionNode == null)
            {
                return isOk;
            }
            foreach (XmlAttribute x in positionNode.Attributes)
            {
                switch (x.Name)
                {
                    case "A1":
                        outAxes.axis[0] = XmlConvert.ToDouble(x.Value);
                        break;
                    case "A2":
                        outAxes.axis[1] = XmlConvert.ToDouble(x.Value);
                        break;
                    case "A3":
                        outAxes.axis[2] = XmlConvert.ToDouble(x.Value);
                        break;
                    case "A4":
                        outAxes.axis[3] = XmlConvert.ToDouble(x.Value);
                        break;
                    case "A5":
                        outAxes.axis[4] = XmlConvert.ToDouble(x.Value);
                        break;
                    case "A6":
                        outAxes.axis[5] = XmlConvert.ToDouble(x.Value);
                        break;
                    case "E1":
                        outAxes.axis[6] = XmlConvert.ToDouble(x.Value);
                        break;
                    case "E2":
                        outAxes.axis[7] = XmlConvert.ToDouble(x.Value);
                        break;
                    case "E3":
                        outAxes.axis[8] = XmlConvert.ToDouble(x.Value);
                        break;
                    case "E4":
                        outAxes.axis[9] = XmlConvert.ToDouble(x.Value);
                        break;
                    case "E5":
                        outAxes.axis[10] = XmlConvert.ToDouble(x.Value);
                        break;
                    case "E6":
                        outAxes.axis[11] = XmlConvert.ToDouble(x.Value);
                        break;
                    default: // ignore
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns one path per CFPCmd element whose previous sibling, next sibling and every child
        /// of its Commands element hold a Position; each path is the previous sibling's axes, the
        /// Commands children in order, then the next sibling's. Elements failing any of these are
        /// skipped. Any exception, such as an unreadable file, returns an empty list even if paths
        /// were already collected.
        /// </summary>
        public List<List<rAxes>> FindPathsFromJobmap(string XmlFile)
        {


            List<List<rAxes>> paths = new List<List<rAxes>>();
            try
            {
                XmlDocument mJobmapXml = new XmlDocument();
                // No XmlResolver, so external resources referenced by the file are not resolved
                // while loading.
                mJobmapXml.XmlResolver = null;
                mJobmapXml.Load(XmlFile);
                // The // query finds CFPCmd elements at any depth of the document.
                XmlNodeList cfpNodeList = mJobmapXml.SelectNodes("//CFPCmd");
                foreach (XmlNode cfpNode in cfpNodeList)
                {
                    bool isOk = true;
                    rAxes axis = new rAxes(mJobmap.Robot.Joints.Count);


                    isOk = getAxesFromPtpCommand(cfpNode.PreviousSibling, out axis);
                    isOk &= getAxesFromPtpCommand(cfpNode.NextSibling, out rAxes axis2);

                    XmlNode cmdNode = cfpNode.SelectSingleNode("Commands");
                    isOk &= cmdNode != null;
                    if (isOk)
                    {
                        List<rAxes> path = new List<rAxes>(cmdNode.ChildNodes.Count);
                        path.Add(axis);
                        foreach (XmlNode node in cmdNode.ChildNodes)
                        {
                            if (!getAxesFromPtpCommand(node, out rAxes axis3))
                            {
                                isOk = false;
                                break;
                            }
                            path.Add(axis3);
                        }
                        path.Add(axis2);
                        if (isOk)
                        {
                            paths.Add(path);
                        }
                    }
                }

                return paths;
            }
            catch
            {
                return new List<List<rAxes>>();
            }
        }
    }
}
