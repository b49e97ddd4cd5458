// The start: a console program that does the host's part and no more. It composes the plug-in with MEF over the
// host stand-in's services, asks for the parts the host asks for, prints what it got, starts (Initialized), then
// puts a robot into the world, as a host loads its layout, and runs the action item named on its command line.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Reflection;
using Caliburn.Micro;
using NordaVio.Applications;
using NordaVio.Applications.Services;
using VisualComponents.Create3D;
using VisualComponents.UX.Ribbon;
using VisualComponents.UX.Shared;
using VisualComponents.UX.Shared.Commands;

namespace Host
{
    public static class Program
    {
        /// <summary>
        /// Returns 0 when no argument is given or the named action item ran, and 1 when no composed
        /// action item matches args[0]. An exception thrown by Execute is not caught here.
        /// </summary>
        public static int Main(string[] args)
        {
            // LoadableTypes runs once for each assembly and prints its left-out types before any
            // part is composed.
            var catalog = new AggregateCatalog(
                LoadableTypes(typeof(HostApplication).Assembly),
                LoadableTypes(typeof(SettingsGeneral).Assembly));
            var container = new CompositionContainer(catalog);
            // The aggregator is registered as a ready value, so every part that imports
            // IEventAggregator gets this one instance.
            container.ComposeExportedValue<IEventAggregator>(new EventAggregator());
            // A key, when given, is used as the contract name; otherwise the type's contract name
            // is used. FirstOrDefault gives null when nothing is exported, instead of throwing.
            IoC.GetInstance = (type, key) => container.GetExportedValues<object>(key ?? AttributedModelServices.GetContractName(type)).FirstOrDefault();
            IoC.GetAllInstances = type => container.GetExportedValues<object>(AttributedModelServices.GetContractName(type));
            IoC.BuildUp = instance => container.SatisfyImportsOnce(instance);

            // GetExportedValue throws unless there is exactly one IApplication export, and the
            // cast then requires that export to be a HostApplication.
            var application = (HostApplication)container.GetExportedValue<IApplication>();
            var parts = new[] { typeof(IRibbonGroup), typeof(IActionItem), typeof(IDockableScreen), typeof(IStatementActionItem),
                                typeof(ICommandViewModel), typeof(ISettingViewModel), typeof(IMessages), typeof(IHelp), typeof(ILanguageDatabase) };
            var actions = new List<IActionItem>();
            foreach (var part in parts)
            {
                try
                {
                    // ZeroOrMore cardinality lists every export of the contract without throwing
                    // on none or several. The parts are only created when export.Value is read.
                    foreach (var export in container.GetExports(new ContractBasedImportDefinition(AttributedModelServices.GetContractName(part),
                        AttributedModelServices.GetTypeIdentity(part), null, ImportCardinality.ZeroOrMore, false, false, CreationPolicy.Any)))
                    {
                        // The inner try means one part that fails to compose is printed and the
                        // loop goes on to the next export. The outer try covers GetExports itself
                        // failing.
                        try
                        {
                            var value = export.Value;
                            Console.WriteLine("{0}: {1}", part.Name, value == null ? "(none)" : value.GetType().FullName);
                            // Any value that implements IActionItem is collected, whichever
                            // contract found it. A value found under two contracts is therefore
                            // added twice, and the lookup below takes the first match.
                            if (value is IActionItem)
                            {
                                actions.Add((IActionItem)value);
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("{0}: not composed ({1})", part.Name, Innermost(e).Message);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("{0}: not composed ({1})", part.Name, Innermost(e).Message);
                }
            }
            // This is set after every contract has been queried and printed, and before the robot
            // is added and any action runs.
            application.Initialized = true;

            // The host has started; now it loads the layout: one robot in the world.
            var robot = RobotFactory.CreateRobot("Robot", simulation: (Simulation)application.Simulation);
            ((SimWorld)application.World).Add(robot);

            if (args.Length == 0)
            {
                return 0;
            }
            // args[0] is compared exactly, case included, with an item's Id or with its class's
            // short name without namespace.
            var action = actions.FirstOrDefault(a => a.Id == args[0] || a.GetType().Name == args[0]);
            if (action == null)
            {
                Console.WriteLine("No action item {0}", args[0]);
                return 1;
            }
            Console.WriteLine("Running {0}", action.Id);
            action.Execute();
            return 0;
        }

        // Under Mono the types that touch WPF in their declaration don't load: compose the others, print the ones left out.
        private static ComposablePartCatalog LoadableTypes(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types holds null for each type that failed to load; those entries are dropped
                // and the rest are probed.
                types = e.Types.Where(t => t != null).ToArray();
            }
            // A type that fails marks the types that hold it as failed too: probe again until nothing more fails.
            var loadable = types.ToList();
            var leftOut = new List<string>();
            // before starts at -1 so at least one pass runs. The loop stops after the first pass
            // that removes nothing, so n removals take at most n+1 passes.
            for (int before = -1; before != loadable.Count; )
            {
                before = loadable.Count;
                // The loop walks over a copy because the body removes from loadable.
                foreach (var type in loadable.ToList())
                {
                    try
                    {
                        // Each probe makes the runtime resolve part of the type: its fields, its
                        // interface list, and its attributes read into export and import
                        // definitions. ToList forces those lazy definitions, and any exception
                        // counts as not loadable.
                        type.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                        typeof(IDisposable).IsAssignableFrom(type);
                        foreach (var part in new TypeCatalog(type).Parts)
                        {
                            part.ExportDefinitions.ToList();
                            part.ImportDefinitions.ToList();
                        }
                    }
                    catch (Exception)
                    {
                        loadable.Remove(type);
                        leftOut.Add(type.Name);
                    }
                }
            }
            // This line is printed even when nothing was left out, with an empty list.
            Console.WriteLine("{0}: left out (they need WPF): {1}", assembly.GetName().Name, string.Join(", ", leftOut));
            return new TypeCatalog(loadable);
        }

        private static Exception Innermost(Exception e)
        {
            while (true)
            {
                // A CompositionException's first error is followed before its InnerException. The
                // loop returns the first exception that leads to neither.
                CompositionException composition = e as CompositionException;
                if (composition != null && composition.Errors.Count > 0 && composition.Errors[0].Exception != null)
                {
                    e = composition.Errors[0].Exception;
                }
                else if (e.InnerException != null)
                {
                    e = e.InnerException;
                }
                else
                {
                    return e;
                }
            }
        }
    }
}
