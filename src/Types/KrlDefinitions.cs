/*
 * Plain value structs and one enum describing a robot work cell: base and tool frames with their
 * type, machine frames and definitions, payload data, a home axis position, and small orientation
 * and vector records. Being structs, they copy by value, so nested records such as rLoadData
 * inside rToolFrame or rMachineFrame inside rBaseFrame are copied with the outer record, while
 * string fields point to the same immutable strings.
 */
namespace NordaVio.Applications.Types {
    // ========================================================================
    // Types of robot works- 
    // ========================================================================
    public enum eRobotFrameType
    {
        /// <summary>
        /// eNone is 0, so an unassigned Type field in rBaseFrame or rToolFrame reads as eNone;
        /// eBase is 1 and eTcp 2.
        /// </summary>
        eNone = 0,
        eBase,
        eTcp,
    }

    // ========================================================================
    // machine frame
    public struct rMachineFrame
    {
        public int   MachineDefIndex;
        public string Parent;
        public string Geometry;    // filename
    }

    // ========================================================================
    // base structure
    public struct rBaseFrame
    {
        public string Name;                // frame name
        public rFrame Data;                // 6D data
        public eRobotFrameType Type;       
        public rMachineFrame MachineFrame;
    }

    // ========================================================================
    // load data
    public struct rLoadData
    {
        /// <summary>
        /// Mass and the inertia fields start at 0 in a new rLoadData, so the struct carries zero
        /// mass until set.
        /// </summary>
        public double Mass;    // [kg]
        public rFrame CM;      // [mm] 
        public double Jx;      // [m2]
        public double Jy;      // [m2]
        public double Jz;      // [m2]
    }

    // ========================================================================
    // tool structure
    public struct rToolFrame
    {
        public string Name;                // frame name
        public rFrame Data;                // 6D data
        public eRobotFrameType Type;       
        public rLoadData LoadData;        
    }

    // ========================================================================
    // Home position structure
    public struct rHomePosition
    {
        public string Name;                // frame name
        public rAxisPos position;          // [DEG]
    }

    // ========================================================================
    // Types of work cell
    // ========================================================================
    public struct rMachineDefinition
    {
        public string Name;                         // machine name
        public int    CoopKrcIndex;                 // [0,8], machine index = 0  wcs and 1-n are COOP kr C5 (C5 defined in KRLDefCoop.SRC)
        public string Parent;                       // parent
        public rFrame Root;                         // root frame of machine
        public string MechType;                     // fkin model of VM
        public string Geometry;                     // filename
    }

    // ========================================================================
    public struct rABC
    {
        /// <summary>
        /// Components are float, holding about seven significant digits, and storing a double here
        /// needs an explicit cast; rIJK and rPosIJK are float as well.
        /// </summary>
        public float a;
        public float b;
        public float c;
    }

    // ========================================================================
    public struct rIJK
    {
        public float i;
        public float j;
        public float k;
    }

    // ========================================================================
    public struct rPosIJK
    {
        public float x;
        public float y;
        public float z;
        public float i;
        public float j;
        public float k;
    }

    // ========================================================================
    public struct rRMtx
    {
        /// <summary>
        /// Nine doubles making up three vectors U, V and W, each split into x, y and z members
        /// rather than held in an array.
        /// </summary>
        public double Ux;
        public double Uy;
        public double Uz;
        public double Vx;
        public double Vy;
        public double Vz;
        public double Wx;
        public double Wy;
        public double Wz;
    }
}
