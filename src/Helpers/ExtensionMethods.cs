using NordaVio.Applications.Services;
using NordaVio.Applications.Types;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using VisualComponents.Create3D;
using Matrix = VisualComponents.Create3D.Matrix;

namespace NordaVio.Applications.Helpers
{
	[System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.StatementRules", "SA1501:StatementMustNotBeOnSingleLine", Justification = "Reviewed.")]
	[System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.NamingRules", "SA1310:FieldNamesMustNotContainUnderscore", Justification = "Reviewed.")]
	[System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1649:FileHeaderFileNameDocumentationMustMatchTypeName", Justification = "Reviewed.")]
	public static class ExtensionMethods
	{
		public static rFrame GetFrame(this Matrix M)
		{
			return new rFrame(GetArray(M));
		}

		public static double[] GetArray(this Matrix M)
		{
			rTMatrix T = new rTMatrix(M.Nx, M.Ny, M.Nz, M.Ox, M.Oy, M.Oz, M.Ax, M.Ay, M.Az, M.Px, M.Py, M.Pz);
			return T.GetPos();
		}

		public static bool EqualsAlmost(this Matrix M, Matrix M2)
		{
			double thres = 0.00001, thres2 = 0.001;
			return Math.Abs(M.Ax - M2.Ax) < thres && Math.Abs(M.Ay - M2.Ay) < thres && Math.Abs(M.Az - M2.Az) < thres && Math.Abs(M.Aw - M2.Aw) < thres
				  && Math.Abs(M.Nx - M2.Nx) < thres && Math.Abs(M.Ny - M2.Ny) < thres && Math.Abs(M.Nz - M2.Nz) < thres && Math.Abs(M.Nw - M2.Nw) < thres
				  && Math.Abs(M.Ox - M2.Ox) < thres && Math.Abs(M.Oy - M2.Oy) < thres && Math.Abs(M.Oz - M2.Oz) < thres && Math.Abs(M.Ow - M2.Ow) < thres
				  && Math.Abs(M.Px - M2.Px) < thres2 && Math.Abs(M.Py - M2.Py) < thres2 && Math.Abs(M.Pz - M2.Pz) < thres2 && Math.Abs(M.Pw - M2.Pw) < thres;
		}

		public static void testMatrixInvert(this Matrix M)
		{
			Matrix M1 = M.InvertO();


			Matrix M2 = M.InvertNonOrthogonal();


			Matrix MU = M1 * M;

			Matrix MU2 = M * M1;

			Matrix MP = M2 * M;

			Matrix MU3 = M * M2;


		}


		/// <summary>
		/// Invert orthogonal matrix only (faster than alternative)
		/// </summary>
		/// <param name="M"></param>
		/// <returns></returns>
		public static Matrix InvertO(this Matrix M)
		{
			Matrix I = new Matrix();
			I.Nx = 1.0; I.Ny = 0.0; I.Nz = 0.0;
			I.Ox = 0.0; I.Oy = 1.0; I.Oz = 0.0;
			I.Ax = 0.0; I.Ay = 0.0; I.Az = 1.0;
			I.Px = 0.0; I.Py = 0.0; I.Pz = 0.0; I.Pw = 1.0;

			I.Nx = M.Nx; I.Ny = M.Ox; I.Nz = M.Ax;
			I.Ox = M.Ny; I.Oy = M.Oy; I.Oz = M.Ay;
			I.Ax = M.Nz; I.Ay = M.Oz; I.Az = M.Az;
			I.Px = -M.Px * I.Nx - M.Py * I.Ox - M.Pz * I.Ax;
			I.Py = -M.Px * I.Ny - M.Py * I.Oy - M.Pz * I.Ay;
			I.Pz = -M.Px * I.Nz - M.Py * I.Oz - M.Pz * I.Az;

			return I;
		}

		public static Matrix InvertNonOrthogonal(this Matrix M)
		{
			double dScale;
			Matrix I = new Matrix();
			I.Nx = 1.0; I.Ny = 0.0; I.Nz = 0.0;
			I.Ox = 0.0; I.Oy = 1.0; I.Oz = 0.0;
			I.Ax = 0.0; I.Ay = 0.0; I.Az = 1.0;
			I.Px = 0.0; I.Py = 0.0; I.Pz = 0.0; I.Pw = 1.0;
			dScale = M.Nx * M.Oy * M.Az - M.Nz * M.Oy * M.Ax + M.Ny * M.Oz * M.Ax - M.Ny * M.Ox * M.Az
						+ M.Nz * M.Ox * M.Ay - M.Nx * M.Oz * M.Ay;
			if (dScale == 0.0)
			{	// Not invertible!!
				return new Matrix();
			}
			dScale = 1.0 / dScale;
			I.Nx = (M.Oy * M.Az - M.Oz * M.Ay) * dScale; I.Ox = (M.Oz * M.Ax - M.Ox * M.Az) * dScale; I.Ax = (M.Ox * M.Ay - M.Oy * M.Ax) * dScale;
			I.Ny = (M.Nz * M.Ay - M.Ny * M.Az) * dScale; I.Oy = (M.Nx * M.Az - M.Nz * M.Ax) * dScale; I.Ay = (M.Ny * M.Ax - M.Nx * M.Ay) * dScale;
			I.Nz = (M.Ny * M.Oz - M.Nz * M.Oy) * dScale; I.Oz = (M.Nz * M.Ox - M.Nx * M.Oz) * dScale; I.Az = (M.Nx * M.Oy - M.Ny * M.Ox) * dScale;
			I.Px = -M.Px * I.Nx - M.Py * I.Ox - M.Pz * I.Ax;
			I.Py = -M.Px * I.Ny - M.Py * I.Oy - M.Pz * I.Ay;
			I.Pz = -M.Px * I.Nz - M.Py * I.Oz - M.Pz * I.Az;
			return I;
		}



		/// <summary>
		/// Returns an SVG path as a Path. If the path is not found or there is a syntax error, it will set the path
		/// as a black picture square. This is useful when we cannot assure if the path is reliable or not, since errors in the path
		/// will throw an exception.
		/// </summary>
		/// <param name="languageDatabase">The language database to look for the path. In general it will be ILanguageDatabase.ActiveLanguageDataBase</param>
		/// <param name="spath">Path to look for</param>
		/// <returns>The Path</returns>
		public static Path getSVGPath(this ILanguageDatabase languageDatabase, string spath)
		{
			var path = new Path();
			try
			{
				path.Data = Geometry.Parse(languageDatabase.GetStr(spath));
			}
			catch (Exception) // Thrown when you have an incorrect path
			{
				path.Data = Geometry.Parse("M0,0 16,0 16,16 0,16z");
			}
			path.Stretch = Stretch.UniformToFill;
			path.Height = 16;
			path.Width = 16;
			path.Fill = Brushes.Black;
			path.StrokeThickness = 0;
			return path;
		}

		/// <summary>Determines whether [this node] is a child node of [node2].</summary>
		/// <param name="node">this node.</param>
		/// <param name="node2">node2.</param>
		/// <returns>True if this node is a child node of node2 and false otherwise.</returns>
		public static bool IsChildNodeOf(this ISimNode node, ISimNode node2)
		{
			if (node == null || node2 == null)
			{
				return false;
			}

			return IsChildNodeOfOrSameAs(GetParentNode(node), node2);
		}

		/// <summary>Determines whether this node is a child node or the same as node2.</summary>
		/// <param name="node">this node.</param>
		/// <param name="node2">node2.</param>
		/// <returns>True if this node is a child node or the same as node2 and false otherwise.</returns>
		public static bool IsChildNodeOfOrSameAs(this ISimNode node, ISimNode node2)
		{
			if (node == null || node2 == null)
			{
				return false;
			}

			if (node == node2)
			{
				return true;
			}
			return IsChildNodeOfOrSameAs(GetParentNode(node), node2);
		}

		public static ISimNode GetParentNode(this ISimNode node)
		{
			return node.Parent;
		}

		public static IRobotFrame GetRobotFrame(this IList<IRobotFrame> robotFrameList, int basetoolNr)
		{
			try
			{
				return robotFrameList[basetoolNr - 1];
			}
			catch  // the base or tool number is outside the range of actual frames
			{
				return null;
			}
		}

		public static string GetDepth(this ISimComponent component)
		{
			int iDepth = -1;
			for (ISimComponent c = component; c != null; c = c.RootNode.GetParentNode().Component)
			{
				iDepth++;
			}
			return new String('-',iDepth*2);
		}

		public static bool GetLocked(this ISimComponent component)
		{
			if (component == null)
			{
				return false;
			}
			return (bool)component.GetProperty("Locked").Value;
		}

		/// <summary>Returns the value of the Visible property.</summary>
		/// <value>The value of the Visible property.</value>
		public static bool GetVisible(this ISimComponent component)
		{
			if (component == null)
			{
				return false;
			}

			return (bool)component.GetProperty("Visible").Value;
		}

		public static IServoController FindFirstServoController(this ISimComponent component)
		{
			if (component == null)
			{
				return null;
			}

			if (component.Behaviors == null)
			{
				return null;
			}

			foreach (IBehavior behavior in component.Behaviors)
			{
				if (behavior is IServoController)
				{
					return behavior as IServoController;
				}
			}

			return null;
		}

		public static T FindFirstBehavior<T>(this ISimComponent component) where T : VisualComponents.Create3D.IBehavior
		{
			return FindNthBehavior<T>(component);
		}

		public static T FindNthBehavior<T>(this ISimComponent component, int n = 0) where T : VisualComponents.Create3D.IBehavior
		{
			if (component == null)
			{
				return default(T);
			}

			if (component.Behaviors == null)
			{
				return default(T);
			}
			int k = 0;
			foreach (IBehavior behavior in component.Behaviors)
			{
				if (behavior is T)
				{
					if (k++ == n)
					{
						return (T)behavior;
					}
				}
			}

			return default(T);
		}

		/// <summary>
		/// Safely gets a property
		/// </summary>
		/// <param name="comp">The simulationcomponent</param>
		/// <param name="name">The name of the property</param>
		/// <param name="defaultValue">Default value if getting the property fails</param>
		/// <typeparam name="T">Type of the property</typeparam>
		/// <returns></returns>
		public static T TryGetPropertyVal<T>(this ISimComponent comp, System.String name, T defaultValue)
		{
			try
			{
				if (comp == null) return defaultValue;
				IProperty p = comp.GetProperty(name);
				if (p == null) return defaultValue;
				return (T)p.Value;
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}

		public static IProperty CreatePoperty<T>(this ISimComponent comp, System.String name, T defaultValue,
						VisualComponents.Create3D.PropertyConstraintType constraints, bool isvisible = true, bool isEditableDuringSimulation = true, bool isEditableWhenConnected = true, bool isEditableWhenDisconnected = true,
						bool rebuildsComponentWhenChanged = true, bool configuresComponentWhenChanged = false, bool updatesSimulationWhenChanged = false)
		{
			IComponentProperty Property = comp.CreateProperty(typeof(T), constraints) as IComponentProperty;
			Property.Name = name;
			Property.Value = defaultValue;
			Property.IsVisible = isvisible;
			Property.ConfiguresComponentWhenChanged = configuresComponentWhenChanged;
			Property.IsEditableDuringSimulation = isEditableDuringSimulation;
			Property.IsEditableWhenConnected = isEditableWhenConnected;
			Property.IsEditableWhenDisconnected = isEditableWhenDisconnected;
			Property.RebuildsComponentWhenChanged = rebuildsComponentWhenChanged;
			Property.UpdatesSimulationWhenChanged = updatesSimulationWhenChanged;
			return Property;
		}

		public static IProperty CreatePoperty<T>(this ISimComponent comp, System.String name, T defaultValue,
						T minValue, T maxValue, bool isvisible = true, bool isEditableDuringSimulation = true, bool isEditableWhenConnected = true, bool isEditableWhenDisconnected = true,
						bool rebuildsComponentWhenChanged = true, bool configuresComponentWhenChanged = false, bool updatesSimulationWhenChanged = false)
		{
			IComponentProperty Property = (IComponentProperty)comp.CreateProperty(typeof(T), PropertyConstraintType.Range);
			Property.Name = name;
			Property.AllowedMinimum = minValue as IComparable;
			Property.AllowedMaximum = maxValue as IComparable;
			Property.Value = defaultValue;
			Property.IsVisible = isvisible;
			Property.ConfiguresComponentWhenChanged = configuresComponentWhenChanged;
			Property.IsEditableDuringSimulation = isEditableDuringSimulation;
			Property.IsEditableWhenConnected = isEditableWhenConnected;
			Property.IsEditableWhenDisconnected = isEditableWhenDisconnected;
			Property.RebuildsComponentWhenChanged = rebuildsComponentWhenChanged;
			Property.UpdatesSimulationWhenChanged = updatesSimulationWhenChanged;
			return Property;
		}

		/// <summary>
		/// Creates an enumerated property of type T
		/// </summary>
		/// <param name="comp">The simulation component</param>
		/// <param name="name">Name of the property</param>
		/// <param name="defaultValue">The default / current value of the property</param>
		/// <param name="isvisible">Is the property visible when selected</param>
		/// <param name="isEditableDuringSimulation">Is the value editable in simulation mode</param>
		/// <param name="isEditableWhenConnected">Is the value editable in construction mode with a connected robot?</param>
		/// <param name="isEditableWhenDisconnected">Is the value editable in construction mode when robot isn't connected</param>
		/// <param name="rebuildsComponentWhenChanged">Should the component rebuild itself when changed</param>
		/// <param name="configuresComponentWhenChanged">Should the components configuration function be called?</param>
		/// <param name="updatesSimulationWhenChanged">Should the simulation be recalculated when the property changes?</param>
		/// <param name="allowedValues">The allowed enumarated values</param>
		/// <typeparam name="T">The type of the property</typeparam>
		/// <returns>An IComponentProperty.</returns>
		public static IProperty CreatePoperty<T>(this ISimComponent comp, System.String name, T defaultValue,
						bool isvisible = true, bool isEditableDuringSimulation = true, bool isEditableWhenConnected = true, bool isEditableWhenDisconnected = true,
						bool rebuildsComponentWhenChanged = true, bool configuresComponentWhenChanged = false, bool updatesSimulationWhenChanged = false, params T[] allowedValues)
		{
			IComponentProperty Property = comp.CreateProperty(typeof(T), PropertyConstraintType.Enum) as IComponentProperty;
			Property.Name = name;


			foreach (T val in allowedValues)
			{
				Property.AllowedValues.Add(new PropertyAllowedValue(val, val.ToString(), val.ToString()));
			}

			Property.Value = defaultValue;
			Property.IsVisible = isvisible;
			Property.ConfiguresComponentWhenChanged = configuresComponentWhenChanged;
			Property.IsEditableDuringSimulation = isEditableDuringSimulation;
			Property.IsEditableWhenConnected = isEditableWhenConnected;
			Property.IsEditableWhenDisconnected = isEditableWhenDisconnected;
			Property.RebuildsComponentWhenChanged = rebuildsComponentWhenChanged;
			Property.UpdatesSimulationWhenChanged = updatesSimulationWhenChanged;
			return Property;
		}

		//number of frame features
		/// <summary>
		/// Numbers the of frames.
		/// </summary>
		/// <param name="Comp">The comp.</param>
		/// <returns>System.Int32.</returns>
		public static int numFrames(this ISimComponent Comp)
		{
			return System.Linq.Enumerable.Count(Comp.Features, f => f is IFrameFeature);
		}
		//number of geometry features
		/// <summary>
		/// Numbers the of geometries.
		/// </summary>
		/// <param name="Comp">The comp.</param>
		/// <returns>System.Int32.</returns>
		public static int numGeometries(this ISimComponent Comp)
		{
			return System.Linq.Enumerable.Count(Comp.Features, f => f is IGeometryFeature);
		}

		public static void CheckForSimpleString(this System.Windows.Controls.TextBox tb, System.Windows.Controls.TextChangedEventArgs e, int LMax)
		{
			tb.Text = NordaVio.Applications.Helpers.Strings.KUKAProgName(tb.Text);
		}

		public static void CheckForFolderString(this System.Windows.Controls.TextBox TxtBox, System.Windows.Controls.TextChangedEventArgs e, int LMax)
		{
			if (TxtBox.Text.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
			{
				TxtBox.Text = string.Concat(TxtBox.Text.Split(System.IO.Path.GetInvalidPathChars()));
				e.Handled = true;
			}
			if (TxtBox.Text.Length > LMax) TxtBox.Text = TxtBox.Text.Substring(0, LMax);
		}
		/// <summary>
		/// Determines whether given IkbJobMapCommand is the parent of anIkbJobMapCommand.
		/// </summary>
		/// <param name="parentcommand">The parentcommand.</param>
		/// <param name="childcommand">The childcommand.</param>
		/// <returns><c>true</c> if parentcommand is an ancestor of childcommand, <c>false</c> otherwise.</returns>
		public static bool IsParentOf(this NordaVio.Applications.Interfaces.IkbJobMapCommand parentcommand, NordaVio.Applications.Interfaces.IkbJobMapCommand childcommand)
		{
			if (parentcommand == null || childcommand == null) return false;
			while (childcommand != parentcommand)
			{
				childcommand = childcommand.Parent;
				if (childcommand == parentcommand) return true;
				if (childcommand == null) return false;
			}
			return false;
		}





	}//END ExtensionMethods Class

} // END namespace
