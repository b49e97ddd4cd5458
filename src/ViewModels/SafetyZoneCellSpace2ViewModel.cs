namespace NordaVio.Applications.ViewModels
{
	using System;
	using System.Collections.Generic;
	using System.Windows.Controls;
	using System.Windows.Input;

	using System.Xml;

	using VisualComponents.Create3D;
	using VisualComponents.UX.Shared;

	using NordaVio.Applications.Helpers;
	using NordaVio.Applications.JobMap;
	using NordaVio.Applications.Services;
	using Caliburn.Micro;


	/// <summary>
	/// SafetyZoneCellSpace2 sim. component view model.
	/// </summary>
	public class SafetyZoneCellSpace2ViewModel : PropertyChangedBase, ISafetyZoneComponent, IDisposable, ISafetyZoneCellSpace
	{
		/// <summary>
		/// Safety cell component name token. Public constant
		/// </summary>
		public const string C_TOKEN = "SafetyCell2";

		/// <summary>
		/// Move Corners action/property name. Public constant.
		/// </summary>
		public const string P_MOVECORNERS = "MoveCorners";

		/// <summary>
		/// Underlying simulation component field
		/// </summary>
		private ISimComponent m_Component;

		/// <summary>
		/// Jobmap field
		/// </summary>
		private JobMapViewModel m_JobMap;

		/// <summary>
		/// Test VisualComponent whether for 3D Safety area (SafetyZoneCellSpace2ViewModel types)
		/// </summary>
		/// <param name="comp"></param>
		/// <returns></returns>
		public static bool IsSafetyZoneCellSpace(ISimComponent comp) =>
			String.Equals(cksTokens.GetToken(comp), C_TOKEN, StringComparison.InvariantCultureIgnoreCase);

		/// <summary>
		/// Initializes a new instance of the SafetyZoneCellSpace2 class
		/// Initialize with given simulation or new one.
		/// </summary>
		/// <param name="jobmap"></param>
		/// <param name="comp"></param>
		/// <param name="makeComponent"></param>
		public SafetyZoneCellSpace2ViewModel(JobMapViewModel jobmap, ISimComponent comp = null, bool makeComponent = true)
		{
			if (jobmap == null)
			{
				throw new ArgumentNullException(nameof(jobmap));
			}
			JobMap = jobmap;

			//
			// Create simulation component
			//
			if (((comp == null) || (!IsSafetyZoneCellSpace(comp))) && makeComponent)
			{
				Component = createComponent();
			}
			else
			{
				Component = comp;
			}

			if (Component != null)
			{
				//
				// Hook component events
				//
				IProperty m_move_corners = Component.GetProperty(P_MOVECORNERS);
				if (m_move_corners != null)
				{
					m_move_corners.PropertyChanged += MoveCorners_PropertyChanged;
				}

				Component.ParentChanged += Component_ParentChanged;

				//
				// wire local events.
				//
				System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
				for (int indx = 0; indx < 10; indx++)
				{
					IProperty prop = Component.GetProperty("Corner" + ((indx + 1).ToString(ci)) + "_X");
					if (prop != null)
					{
						prop.PropertyChanged += CornerCoordinate_PropertyChanged;
					}

					prop = Component.GetProperty("Corner" + ((indx + 1).ToString(ci)) + "_Y");
					if (prop != null)
					{
						prop.PropertyChanged += CornerCoordinate_PropertyChanged;
					}

					prop = Component.GetProperty("Corner" + ((indx + 1).ToString(ci)) + "_Enabled");
					if (prop != null)
					{
						prop.PropertyChanged += CornerEnabled_PropertyChanged;
					}

					CornerEnabled_PropertyChanged(prop, new System.ComponentModel.PropertyChangedEventArgs(nameof(IProperty.Value)));
				}

				IProperty zmin = Component.GetProperty("Z_Min");
				if (zmin != null)
				{
					zmin.PropertyChanged += CornerCoordinate_PropertyChanged;
				}
				IProperty zmax = Component.GetProperty("Z_Max");
				if (zmax != null)
				{
					zmax.PropertyChanged += CornerCoordinate_PropertyChanged;
				}

				JobMap.Robot.Controller.RobotWorldNodeChanged += Controller_RobotWorldNodeChanged;
				// Update transformation in reference coordinate system
				Component.TransformationInReference = Matrix.Identity;
			}
		}

		/// <summary>
		/// Component was reparented (either by manual reparenting in simulation, or by cksModel.FindInKuka methods) 
		/// </summary>
		private void Component_ParentChanged(object sender, EventArgs e)
		{
			if (m_Component == null)
			{
				return;
			}

			if (m_JobMap == null)
			{
				return;
			}

			if ((m_Component?.RootNode?.Parent) == null)
			{
				// Appeared in Index tree. We will not care about this
				return;
			}

			if ((m_Component.RootNode.Parent) == JobMap.JobMaps.LANDALIASim.World.WorldRoot)
			{
				// Deparented (moved into index tree)
				return;
			}

			if ((m_Component.RootNode.Parent.Component == m_JobMap.Robot.Component) ||
				(m_Component.RootNode.Parent == m_JobMap.Robot.Controller.RobotWorldNode))
			{
				// Still at same place
				return;
			}

			// Reparented into some other robot. Move into that one and delete this one.
			foreach (JobMapViewModel jm in JobMapsViewModel.GlobalJobMaps.JobMaps)
			{

				if ((m_Component.RootNode.Parent.Component == jm.Robot.Component) ||
					(m_Component.RootNode.Parent == jm.Robot.Controller.RobotWorldNode))
				{
					JobMap.Robot.SafetyZone.Children.Remove(m_Component);
					jm.Robot.SafetyZone.Children.Add(new SafetyZoneCellSpace2ViewModel(jm, m_Component));
					this.Dispose();
					return;
				}
			}
		}

		/// <summary>
		/// Name of safety cell component
		/// </summary>
		public string Name => (m_Component == null) ? C_TOKEN : C_TOKEN + m_Component.Name;

		/// <summary>
		/// Underlying Visual Components simulation component.
		/// </summary>
		public ISimComponent Component
		{
			get => m_Component;
			private set
			{
				//
				// Unsubscribe old component
				//
				if (m_Component != null)
				{
					m_Component.GetProperty(nameof(Name)).PropertyChanged -= ComponentName_PropertyChanged;
				}

				m_Component = value;

				//
				// New one, subscribe for name changed event
				//
				if (m_Component != null)
				{
					m_Component.GetProperty(nameof(Name)).PropertyChanged += ComponentName_PropertyChanged;
				}
				NotifyOfPropertyChange(nameof(Component));
				NotifyOfPropertyChange(nameof(Name));
			}
		}

		/// <summary>
		/// Jobmap that provides project data for property 
		/// </summary>
		public JobMapViewModel JobMap
		{
			get => m_JobMap;
			private set
			{
				m_JobMap = value;
				NotifyOfPropertyChange(nameof(JobMap));
			}
		}

		/// <summary>
		/// SVG graphics for this safety zone.
		/// </summary>
		public string ImageSvg => m_JobMap.JobMaps.LanguageDatabase.GetStr("PATH_SAFETYZONE_CELLSPACE");

		/// <summary>
		/// Test is safety cell convex?
		/// </summary>
		public bool IsConvex
		{
			get
			{
				IProperty convex = Component?.GetProperty("IsConvex");
				return ((convex != null) && ((bool)convex.Value));
			}
			set
			{
				IProperty convex = Component?.GetProperty("IsConvex");
				if ((convex != null) && (value != (bool)convex.Value))
				{
					// If we are just changing to value to non-convex, print warning
					if (value == false)
					{
						// Only if changing to non-convex
						// Somehow MessageBox.Show blocks the switch feature update event, so print message
						JobMap.JobMaps.Msg.PrintMsg(JobMap.JobMaps.LanguageDatabase.GetStr("MSG_SAFETYZONES_CELLNOTCONVEX"));
					}
					convex.Value = value;
				}
			}
		}

		/// <summary>
		/// Safe way to update controller node value (just given transformation in target tree)
		/// </summary>
		private void Controller_RobotWorldNodeChanged(object sender, EventArgs e) => Component.RootNode.AttachTo((sender as IRobotController).RobotWorldNode);

		private void ComponentName_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			NotifyOfPropertyChange(nameof(Component));
			NotifyOfPropertyChange(nameof(Name));
		}

		private void CornerCoordinate_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			IGeometryFeature tr = Component.FindFeature("gCell") as IGeometryFeature;    // Search in true coordinates.
			if (tr == null)
			{
				return;
			}

			IGeometryContainer geocont = tr.Geometry;

			geocont.Clear();
			ITriangleSet triset = geocont.CreateGeometrySet(GeometrySetType.TriangleSet) as ITriangleSet;    // Create triangles

			List<Vector3> coordinates = new List<Vector3>();
			List<int> triangles = new List<int>();

			System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;

			// Get Zmin and Zmax coordinates (we will iterate only X and Y.
			double Zmin = (double)Component.GetProperty("Z_Min")?.Value;
			double Zmax = (double)Component.GetProperty("Z_Max")?.Value;  // Get local coordinates of node shifted upstairs

			double a = 0.0;
			Vector3 p_prev = new Vector3();
			// get all points and triangles
			for (int indx = 0; indx < 10; indx++)
			{
				// construct stuff only from cells enabled
				IProperty en = Component.GetProperty("Corner" + ((indx + 1).ToString(ci)) + "_Enabled");
				if ((en != null) && ((bool)en.Value))
				{
					IProperty xp = Component.GetProperty("Corner" + ((indx + 1).ToString(ci)) + "_X");
					IProperty yp = Component.GetProperty("Corner" + ((indx + 1).ToString(ci)) + "_Y");

					double xp_val = (double)xp?.Value;
					double yp_val = (double)yp?.Value;

					Vector3 p = new Vector3(xp_val, yp_val, Zmin);  // Get (XY) in local coordinates of the node (also adjust to Z axis)

					// Compute polygon area (to reveal turning)
					if (indx > 0)
					{
						a += (p_prev.X * p.Y - p.X * p_prev.Y) * 0.5;
					}

					coordinates.Add(p);   // 0  Add downstairs point (p = 0)
					coordinates.Add(new Vector3(xp_val, yp_val, Zmax)); // 1 Add upstairs point (p = 1)
					p_prev = p;
				}
			}
			// Closing edge from the last point back to the first
			if (coordinates.Count > 0)
			{
				a += (p_prev.X * coordinates[0].Y - coordinates[0].X * p_prev.Y) * 0.5;
			}

			// Do we need to swap all points?
			if (a < 0)
			{
				// Turning is opposite to convex hull solving algorithm. Reorder point sequence
				List<Vector3> ccoordinates = new List<Vector3>();
				for (int indx = 0; indx < coordinates.Count; indx += 2)
				{
					ccoordinates.Add(coordinates[coordinates.Count - indx - 2]);
					ccoordinates.Add(coordinates[coordinates.Count - indx - 1]);
				}
				coordinates = ccoordinates;
			}

			// Build faces and check convexity
			double p_sign = 0.0;
			bool cell_is_convex = true;
			for (int indx = 0; indx < coordinates.Count; indx += 2)
			{
				Vector3 v1 = coordinates[indx] - coordinates[(indx - 2 + coordinates.Count) % coordinates.Count]; // get two vectors
				Vector3 v2 = coordinates[(indx + 2) % coordinates.Count] - coordinates[indx];

				double vp = Vector3.Cross(v1, v2).Z; // Compute Z component of cross product. Should be positive if left turn (CCW polygon) and negatinve when
				// right turn (CW polygon).

				if (indx > 0)
				{
					// except first two  nodes
					if (Math.Sign(p_sign) != Math.Sign(vp))
					{  // If signs are different, cell is not convex.
						cell_is_convex = false;
					}
				}

				p_sign = vp;
			}

			// Build faces now
			for (int indx = 0; indx < coordinates.Count; indx += 2)
			{
				triangles.Add(indx); triangles.Add((indx + 2) % coordinates.Count); triangles.Add(indx + 1);
				triangles.Add(indx + 1); triangles.Add((indx + 2) % coordinates.Count); triangles.Add((indx + 3) % coordinates.Count);

				// First nodes do not have any prev sides.
				if (indx >= 4)
				{
					// Last-Prev sides
					triangles.Add(0); triangles.Add(indx); triangles.Add(indx - 2); triangles.Add(1); triangles.Add(indx - 1); triangles.Add(indx + 1);
				}
			}

			// The triangled set is preferably created as part of a geometry container.
			// Make sure to get the changes to the geometry sets to take effect when adding points and/or triangles.
			triset.AddPoints(coordinates.ToArray());
			triset.AddTriangles(triangles.ToArray());

			tr.CreaseAngle = 1;

			triset.Update();

			// Remove duplicate points. This is also done for DXF triangulations from Cosmo or SolidWorks since in those programs, the points shared by several triangles might 
			// be duplicates.

			triset.MergePoints(0.001, false);

			triset.Update();

			// Change material.
			if (cell_is_convex)
			{
				triset.Material = m_JobMap.JobMaps.LANDALIASim.FindMaterial("transp_orange", false);
			}
			else
			{
				triset.Material = m_JobMap.JobMaps.LANDALIASim.FindMaterial("red", false);
			}

			// Update..
			IsConvex = cell_is_convex;

			Component.Rebuild();

			// Check if manipulator moving is in place
			CornerSelectManipulator manipulator = IoC.Get<CornerSelectManipulator>();
			if (manipulator.IsVisible)
			{
				manipulator.UpdateAll();
			}
		}

		private void CornerEnabled_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			IProperty me = sender as IProperty;
			string token = me.Name.Split('_')[0];      // Get local property token

			// Also update the X and Y properties corresponding to it.
			IProperty xp = Component.GetProperty(token + "_X");
			xp.IsVisible = (bool)me.Value;

			IProperty yp = Component.GetProperty(token + "_Y");
			yp.IsVisible = (bool)me.Value;
		}

		private void MoveCorners_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			CornerSelectManipulator manipulator = IoC.Get<CornerSelectManipulator>();
			manipulator.TargetComponent = Component;
			manipulator.IsVisible = true;
			manipulator.startMove(1);
		}

		// Create full SafetyCell2 simulation component here.                                      
		private ISimComponent createComponent()
		{
			System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;

			// Component
			ISimComponent comp = this.JobMap.JobMaps.LANDALIASim.World.CreateComponent(this.JobMap.Robot.Name + "_" + C_TOKEN);

			string[] coordprop_xs = new string[10];
			string[] coordprop_ys = new string[10];
			string[] coordprop_enabled = new string[10];

			// Wire XYcoordinate names
			for (int indx = 0; indx < 10; indx++)
			{
				coordprop_xs[indx] = "Corner" + ((indx + 1).ToString(ci)) + "_X";
				coordprop_ys[indx] = "Corner" + ((indx + 1).ToString(ci)) + "_Y";
				coordprop_enabled[indx] = "Corner" + ((indx + 1).ToString(ci)) + "_Enabled";
			}

			// If runtime-created component is not used, Token will be hidden by default. 
			comp.CreatePoperty("Token", C_TOKEN, PropertyConstraintType.Unconstrained, false, false, true, true, false, false, false);

			comp.CreatePoperty("ShowOrigin", true, PropertyConstraintType.Unconstrained, true, true, true, true, true, false, false);
			comp.CreatePoperty("Z_Min", 0.0, PropertyConstraintType.Unconstrained, true, true, true, true, true, false, false);       // Lower elevation
			comp.CreatePoperty("Z_Max", 3000.0, PropertyConstraintType.Unconstrained, true, true, true, true, true, false, false);    // Upper elevation
			comp.CreatePoperty("IsConvex", true, PropertyConstraintType.Unconstrained, false, true, true, true, false, false, false);

			// Create action link
			comp.CreateProperty(typeof(IButtonProperty), PropertyConstraintType.Unconstrained, P_MOVECORNERS);

			for (int indx = 0; indx < 10; indx++)
			{
				double cX = 0.0;
				double cY = 0.0;
				bool en = false;

				if (indx == 0)
				{
					// Starting point
					cX = 3000; cY = 3000; en = true;
				}
				else if (indx == 1)
				{
					cX = -3000; cY = 3000; en = true;
				}
				else if (indx == 2)
				{
					cX = -3000; cY = -3000; en = true;
				}
				else if (indx == 3)
				{
					cX = 3000; cY = -3000; en = true;
				}


				comp.CreatePoperty(coordprop_enabled[indx], en, PropertyConstraintType.Unconstrained, true, false, true, true, false, false, false);    // By default, there are at least 4 corners are enabled.
				comp.CreatePoperty(coordprop_xs[indx], cX, PropertyConstraintType.Unconstrained, true, false, true, true, false, false, false);  // X-coordinate
				comp.CreatePoperty(coordprop_ys[indx], cY, PropertyConstraintType.Unconstrained, true, false, true, true, false, false, false);  // Y-coordinate
			}

			// Create geometry, say
			// http://www.visualcomponents.net/library/Products/VC3DExternal/1.1.12/APICookbook/APICookbook.html#3D_geometry/how_create_geometries.htm?Highlight=triset

			// We will cycle through placement expressions and create arrangement in 2D XY plane.
			for (int indx = 0; indx < 10; indx++)
			{
				// Create a transform feature that will hold
				ITransformFeature trfeat = comp.RootNode.RootFeature.CreateFeature<ITransformFeature>();

				// Create placement expression that allow to place corners.
				trfeat.Expression = "Tx(" + coordprop_xs[indx] + ").Ty(" + coordprop_ys[indx] + ")";

				// Add frame. Frame could be later obtained by this express."          
				IFrameFeature framef = trfeat.CreateFeature<IFrameFeature>();
				// Optionally rename the frame.
				framef.Name = "Corner" + ((indx + 1).ToString(ci));
			}

			// We will create here single this triangle-derived geometry.
			IGeometryFeature geofeat = comp.RootNode.RootFeature.CreateFeature<IGeometryFeature>();
			geofeat.Name = "gCell";

			// Switch property feature
			ISwitchFeature swf = comp.RootNode.RootFeature.CreateFeature<ISwitchFeature>();
			swf.GetProperty("Choice").Value = "ShowOrigin";

			// Create main frame, containg cell geometry
			IFrameFeature framef_main = swf.CreateFeature<IFrameFeature>();
			framef_main.Name = "$World";

			// Set category of component and attach it to jobmap's feature (or maybe controller's one.)
			comp.GetProperty("Category").Value = "Safety Configuration";

			comp.RootNode.AttachTo(this.JobMap.Robot.Controller.RobotWorldNode);
			comp.IsLocked = true; // Moving not allowed             
			comp.Rebuild();

			this.JobMap.JobMaps.RenderService.RequestRender();
			return comp;
		}

		public void xmlAdd(XmlElement xmlFatherElement, XmlDocument odoc)
		{
			System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;

			XmlElement xmlCellSpace = odoc.CreateElement("CellSpace");
			xmlFatherElement.AppendChild(xmlCellSpace);

			if (IsConvex == false)
			{
				// Not convex cells are not supported! Throw MSG.
				VcMessageBox.Show(JobMap.JobMaps.LanguageDatabase.GetStr("MSG_SAFETYZONES_CELLNOTCONVEX"), true);
			}

			XmlElement xmlZmin = odoc.CreateElement("Zmin"); xmlZmin.InnerText = XmlConvert.ToString(Component.TryGetPropertyVal("Z_Min", 0.0));
			xmlCellSpace.AppendChild(xmlZmin);

			XmlElement xmlZmax = odoc.CreateElement("Zmax"); xmlZmax.InnerText = XmlConvert.ToString(Component.TryGetPropertyVal("Z_Max", 0.0));
			xmlCellSpace.AppendChild(xmlZmax);

			for (int indx = 0; indx < 10; indx++)
			{
				double sXval = Component.TryGetPropertyVal("Corner" + ((indx + 1).ToString(ci)) + "_X", 0.0);
				double sYval = Component.TryGetPropertyVal("Corner" + ((indx + 1).ToString(ci)) + "_Y", 0.0);
				bool sEn = Component.TryGetPropertyVal("Corner" + ((indx + 1).ToString(ci)) + "_Enabled", false);

				XmlElement polygon = odoc.CreateElement("Polygon");
				polygon.SetAttribute("Number", XmlConvert.ToString(indx + 1));

				XmlElement x = odoc.CreateElement("X");
				x.InnerText = XmlConvert.ToString(sXval);
				polygon.AppendChild(x);

				XmlElement y = odoc.CreateElement("Y");
				y.InnerText = XmlConvert.ToString(sYval);
				polygon.AppendChild(y);

				XmlElement polygonAc = odoc.CreateElement("IsPolygonNodeActive");
				polygonAc.InnerText = sEn ? "1" : "0";
				polygon.AppendChild(polygonAc);

				xmlCellSpace.AppendChild(polygon);
			}
		}

		/// <summary>
		/// Import from XML.
		/// </summary>
		/// <param name="cellElement"></param>
		public void xmlImport(XmlElement cellElement)
		{
			if (Component == null)
			{
				return;
			}

			foreach (XmlElement element in cellElement.ChildNodes)
			{
				switch (element.Name)
				{
					case "Zmin":
						{
							IProperty prop = Component.GetProperty("Z_Min");
							if (prop != null)
							{
								prop.Value = XmlConvert.ToDouble(element.InnerText);
							}
						}
						break;
					case "Zmax":
						{
							IProperty prop = Component.GetProperty("Z_Max");
							if (prop != null)
							{
								prop.Value = XmlConvert.ToDouble(element.InnerText);
							}
						}
						break;
					case "Polygon":
						{
							string idx = element.GetAttribute("Number");

							foreach (XmlElement element2 in element.ChildNodes)
							{
								switch (element2.Name)
								{
									case "X":
										{
											IProperty x = Component.GetProperty($"Corner{idx}_X");
											if (x == null)
											{
												break;
											}
											x.Value = XmlConvert.ToDouble(element2.InnerText);

										}
										break;
									case "Y":
										{
											IProperty y = Component.GetProperty($"Corner{idx}_Y");
											if (y == null)
											{
												break;
											}
											y.Value = XmlConvert.ToDouble(element2.InnerText);
										}
										break;
									case "IsPolygonNodeActive":
										{
											IProperty en = Component.GetProperty($"Corner{idx}_Enabled");
											if (en != null)
											{
												en.Value = (XmlConvert.ToInt32(element2.InnerText) == 1);
											}
								}
								break;
								}
							}
						}
						break;
				}

			}
		}

		/// <summary>
		/// Delete this safety cell component
		/// </summary>
		public void Delete()
		{
			this.JobMap.JobMaps.LANDALIASim.World.DeleteComponent(this.m_Component);
		}

		/// <summary>
		/// Get context menu for this safety component.
		/// </summary>
		/// <returns></returns>
		public ContextMenu GetContextMenu()
		{
			ContextMenu m_viewmenu = new ContextMenu();
			ILanguageDatabase ctxMenuLDB = this.JobMap.JobMaps.LanguageDatabase;

			// Standard delete
			MenuItem WcsButtonDel = new MenuItem();
			WcsButtonDel.Header = ctxMenuLDB.GetStr("BTN_DELETE");
			WcsButtonDel.Command = getDeleteCommand();
			WcsButtonDel.Icon = ExtensionMethods.getSVGPath(ctxMenuLDB, "PATH_MNU_DELETE");
			WcsButtonDel.Tag = ctxMenuLDB.GetStr("PATH_MNU_DELETE");
			m_viewmenu.Items.Add(WcsButtonDel);

			return (m_viewmenu);
		}

		/// <summary>
		/// Get the "Delete" command of this safety component.
		/// </summary>
		/// <returns></returns>
		public ICommand getDeleteCommand()
		{
			return new RelayCommand(param => this.Delete());
		}

		#region IDisposable Support
		public void Dispose()
		{
			Dispose(true);
		}
		protected virtual void Dispose(bool disposing)
		{
			if (m_JobMap != null)
			{
				m_JobMap.Robot.Controller.RobotWorldNodeChanged -= Controller_RobotWorldNodeChanged;
			}
			if (m_Component != null)
			{
				m_Component.ParentChanged -= Component_ParentChanged;
				// Unsubscribe from name changed event
				m_Component.GetProperty(nameof(Name)).PropertyChanged -= ComponentName_PropertyChanged;
				IProperty m_move_corners = m_Component.GetProperty(P_MOVECORNERS);
				if (m_move_corners != null)
				{
					m_move_corners.PropertyChanged -= MoveCorners_PropertyChanged;
				}

				System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
				for (int indx = 0; indx < 10; indx++)
				{
					IProperty prop = m_Component.GetProperty("Corner" + ((indx + 1).ToString(ci)) + "_X");
					if (prop != null)
					{
						prop.PropertyChanged -= CornerCoordinate_PropertyChanged;
					}

					prop = m_Component.GetProperty("Corner" + ((indx + 1).ToString(ci)) + "_Y");
					if (prop != null)
					{
						prop.PropertyChanged -= CornerCoordinate_PropertyChanged;
					}

					prop = m_Component.GetProperty("Corner" + ((indx + 1).ToString(ci)) + "_Enabled");
					if (prop != null)
					{
						prop.PropertyChanged -= CornerEnabled_PropertyChanged;
					}
				}

				IProperty zmin = m_Component.GetProperty("Z_Min");
				if (zmin != null)
				{
					zmin.PropertyChanged -= CornerCoordinate_PropertyChanged;
				}
				IProperty zmax = m_Component.GetProperty("Z_Max");
				if (zmax != null)
				{
					zmax.PropertyChanged -= CornerCoordinate_PropertyChanged;
				}
			}
		}
		#endregion
	}
}
