// Compile-wide usings: fixes for namespaces that shadow each other.
// RobotVariables.cs writes JobMapCommands.eDeclarationChoice from NordaVio.Applications.ViewModels.
global using JobMapCommands = NordaVio.Applications.JobMap.JobMapCommands;
// CDeclarationParameter.cs: its "using ViewModels;" binds to NordaVio.Applications.JobMap.ViewModels, RobotVariable is in NordaVio.Applications.ViewModels.
global using RobotVariable = NordaVio.Applications.ViewModels.RobotVariable;
// CallRoutineWrapperCmd.cs (CFPStatement) does not import the namespace of the statement view models.
global using NordaVio.Applications.JobMap.ViewModels;
// CDeclarationParameter.cs: its "using Helpers;" binds to NordaVio.Applications.JobMap.Helpers, IniFile is in NordaVio.Applications.Helpers.
global using IniFile = NordaVio.Applications.Helpers.IniFile;
