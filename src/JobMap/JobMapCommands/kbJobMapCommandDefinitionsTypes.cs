/*
 * Enums and small structs describing job map command parameters: value type, declaration scope,
 * value domain, and group, tab and declaration records.
 */
namespace NordaVio.Applications.JobMap.JobMapCommands
{
	//---------------------------------------------------------------------------------------------------
	public enum eParType 
	{ 
		/// <summary>
		/// eNone is -1, so a default or zeroed eParType is eStatic, not eNone.
		/// </summary>
		eNone = -1,
		eStatic = 0,
		eInteger = 1,
		eString = 2,
		eState = 3,
		eReal = 4,
		ePoint = 5,
		eDeclarationName = 6,
		eExpression = 7,
		eRobotFrame = 8,
	}

	//---------------------------------------------------------------------------------------------------
	public enum eDeclarationChoice 
	{ 
		eUnique = 0,
		eLocal = 1,
		eGlobal = 2,
	}
	
	//---------------------------------------------------------------------------------------------------
	public enum eDomainType 
	{ 
		/// <summary>
		/// Here eNone is 0 and therefore the default; eRange is 1 and eSet 2.
		/// </summary>
		eNone,
		eRange,
		eSet,
	}

	//---------------------------------------------------------------------------------------------------
	public struct rGroup
	{
		public string name;
		public string Label;   // label of group
	};

	//---------------------------------------------------------------------------------------------------
	public struct rTab
	{
		public string name;
		public string Label;
	};

	//---------------------------------------------------------------------------------------------------
	public struct rDeclarationInfo
	{
		public string name; 	// name of declaration
	}
};
