using System;

namespace NordaVio.Applications.Types
{
    public struct rLoadJobSettings
    {

        #region members

        public bool LoadJobInfo;
        public bool LoadTools;
        public bool LoadBases;
        public bool LoadCmds;
        public bool LoadRobRoot;
        public bool LoadHomePos;
        public String JobFile;
        public bool LoadVariables;

        #endregion

        #region constructors

        /// <summary>
        /// Creates LoadJobSettings with all load flags set to the given value and an empty job file.
        /// </summary>
        /// <param name="allValues"></param>
        public rLoadJobSettings(bool allValues)
        {
            this.JobFile = String.Empty;
            this.LoadJobInfo = allValues;
            this.LoadTools = allValues;
            this.LoadBases = allValues;
            this.LoadCmds = allValues;
            this.LoadRobRoot = allValues;
            this.LoadHomePos = allValues;
            this.LoadVariables = allValues;
        }

        #endregion
    }
}
