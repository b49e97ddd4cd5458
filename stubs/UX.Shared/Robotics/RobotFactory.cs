// Stand-in for the host API (VisualComponents.Create3D): builds a robot component the way the host's robot
// components are made up: a SimComponent with a serial kinematics behaviour, a RobotController (link nodes A1..A6,
// the flange node "mountplate", the tool frames TOOL_DATA[1..16] and the base frames BASE_DATA[1..32]), a
// RobotExecutor with an empty Program (main routine "Main"), and its IRobot.
// It does the host's part of putting a robot into the layout, for the example host program (example/Host).
using System.Globalization;

namespace VisualComponents.Create3D
{
    public static class RobotFactory
    {
        /// <summary>Tool and base frames of a robot, as many as a KRC's $config.dat declares.</summary>
        private const int ToolCount = 16;
        private const int BaseCount = 32;

        /// <summary>
        /// A new robot component named name. Its joints start at A5 = 90 degrees (flange pointing down), the others 0.
        /// With a simulation, the program runs when it starts and the controller's custom updates run as its clock
        /// advances (Simulation.Advance).
        /// </summary>
        public static SimComponent CreateRobot(string name = "Robot", Simulation simulation = null)
        {
            var component = new SimComponent(name);
            var kinematics = new SerialKinematics();
            component.AddBehavior(kinematics);
            var controller = new RobotController(component, component.RootNode, kinematics);
            component.AddBehavior(controller);
            for (int i = 1; i <= ToolCount; i++)
            {
                controller.CreateTool("TOOL_DATA[" + i.ToString(CultureInfo.InvariantCulture) + "]");
            }
            for (int i = 1; i <= BaseCount; i++)
            {
                controller.CreateBase("BASE_DATA[" + i.ToString(CultureInfo.InvariantCulture) + "]");
            }
            var executor = new RobotExecutor(controller, new Program());
            component.AddBehavior(executor);
            controller.Joints[4].Value = 90.0;
            if (simulation != null)
            {
                controller.Follow(simulation);
                executor.Follow(simulation);
            }
            component.Robot = new Robot(component, controller);
            return component;
        }
    }
}
