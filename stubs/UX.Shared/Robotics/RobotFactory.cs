// Stand-in for the host API (VisualComponents.Create3D): builds a robot component the way the host's robot
// components are made up: a SimComponent with a serial kinematics behaviour, a RobotController (link nodes A1..A6
// and the flange node "mountplate"), a RobotExecutor with an empty Program (main routine "Main"), and its IRobot.
// It does the host's part of putting a robot into the layout, for the example host program (example/Host).
namespace VisualComponents.Create3D
{
    public static class RobotFactory
    {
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
