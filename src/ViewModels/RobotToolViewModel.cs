/*
 * Tool-frame form of RobotFrameViewModel that keeps its frame in step with the tool data
 * RobotToolsViewModel holds at this frame's index, and reads and writes the frame, TOOL_NAME and
 * TOOL_TYPE entries of a config dat file. UpdateKukaSimFrameFromVM pulls tool data into the frame
 * and clears IsDirty, while UpdateVMFromKukaSimFrame pushes frame edits back. GenerateConfigDat
 * pulls first when IsDirty is set, so output reflects current tool data.
 */
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Types;
using System;
using System.Linq;
using VisualComponents.Create3D;

namespace NordaVio.Applications.ViewModels
{
	public class RobotToolViewModel : RobotFrameViewModel
	{
		protected RobotToolsViewModel m_ToolsVM;

		public RobotToolViewModel(CmoRobotViewModel robotvm, RobotToolsViewModel robotToolsVm, IRobotFrame robotFrame, string name, int index)
			: base(robotvm, robotFrame, name, index)
		{
			m_ToolsVM = robotToolsVm;
			this.InitXYZABCprops();
		}

		/// <summary>
		/// Placeholder with no robot, tools list or frame and index 0; with m_RobotFrame null, both
		/// update methods skip their work.
		/// </summary>
		public static RobotToolViewModel getNullTool()
		{
			return new RobotToolViewModel(null, null, null, "*NULL*", 0);
		}

		//---------------------------------------------
		/// <summary>
		/// Vector graphics icon.
		/// </summary>
		public override string ImageSvg
		{
			get => this.JobMaps.LanguageDatabase.GetStr("PATH_TOOL");
		}

		public override bool IsToolFrame => true;

		public override bool IsBaseFrame => false;

		//---------------------------------------------
		//----- UpdateKukaSimFrameFromVM --------------
		//---------------------------------------------
		public override void UpdateKukaSimFrameFromVM()
		{
			//---- Called when the window (panel) gives focus  -----
			//---- to this viewmodel.                          -----
			this.IsDirty = false; //We are now updated from source so this is no loner needed.
			if (this.m_RobotFrame != null)
			{
				if (this.m_KukasimFrame == null)
				{ //Debug-hook
					double test = this.KukasimFrame.A;
					return;
				}
				// The frame matrix is set before property values are refreshed from it, and
				// notification comes last so bindings read the updated values.
				this.KukasimFrame.SetMatrix(this.m_ToolsVM.GetToolDataKRC(this.m_Index));
				this.UpdatePropertyValuesFromKukaSimFrame();
				this.NotifyOfPropertyChange(nameof(KukasimFrame));
			}
		}

		//---------------------------------------------
		//----- UpdateVMFromKukaSimFrame --------------
		//---------------------------------------------
		public override void UpdateVMFromKukaSimFrame()
		{
			//---- Called when the property values are updated -----
			//---- in this viewmodel, typically from the view. -----
			if (this.m_RobotFrame != null)
			{
				// Writes the edited frame matrix back into the tool data slot for this index.
				this.m_ToolsVM.SetToolDataKRC(this.m_Index, this.KukasimFrame.GetMatrix());
			}
		}

		//---------------------------------------------
		//----- GenerateConfigDat ---------------------
		//---------------------------------------------
		public override string GenerateConfigDat()
		{
			if (this.IsDirty)
			{ UpdateKukaSimFrameFromVM(); }

			// Invariant culture keeps the index as plain digits regardless of the user's locale.
			string index = this.Index.ToString(System.Globalization.CultureInfo.InvariantCulture);

			string s = "";
			// For a tool at index 3 this yields the frame line, then TOOL_NAME[3,]="description"
			// and TOOL_TYPE[3]= the type string, each ending in CRLF.
			s += this.Name + "=" + Helpers.Strings.Frame3(this.KukasimFrame) + "\r\n";
			s += "TOOL_NAME[" + index + ",]" + "=\"" + this.KukasimDescription + "\"\r\n";
			s += "TOOL_TYPE[" + index + "]=" + this.getFrameTypeString() + "\r\n";

			return s;
		}

		//---------------------------------------------
		//----- LoadFromDatFile -----------------------
		//---------------------------------------------
		public override void LoadFromDatFile(string filename, bool loadDirectlyToKukasim)
		{
			string index = this.Index.ToString(System.Globalization.CultureInfo.InvariantCulture);
			rFrame frame;
			string errMessage;
			// Each of the three lookups is independent: a failed one prints its error and leaves
			// the earlier ConfigDat value in place, and parsing carries on with the next entry.
			if (!modConfigDat.ParseFileForFrame(filename, this.Name, out frame, out errMessage))
			{
				this.JobMaps.Msg.PrintErrMsg(errMessage, this.Name);
			}
			else
			{
				this.ConfigDatFrame = frame;
			}
			string param = "TOOL_NAME[" + index + ",]";
			string strval;
			if (!modConfigDat.ParseFileForString(filename, param, out strval, out errMessage))
			{
				this.JobMaps.Msg.PrintErrMsg(errMessage, param);
			}
			else
			{
				this.ConfigDatDescription = strval;
			}
			param = "TOOL_TYPE[" + index + "]";
			string enumval;
			if (!modConfigDat.ParseFileForEnum(filename, param, out enumval, out errMessage))
			{
				this.JobMaps.Msg.PrintErrMsg(errMessage, param);
			}
			else
			{
				// Comparison ignores case, so "#tcp" also maps to TCP; any value other than #TCP
				// or #BASE becomes Cartesian.
				if (enumval.Equals("#TCP", StringComparison.InvariantCultureIgnoreCase))
				{
					this.ConfigDatIpoMode = RobotFrameIpoMode.TCP;
				}
				else if (enumval.Equals("#BASE", StringComparison.InvariantCultureIgnoreCase))
				{
					this.ConfigDatIpoMode = RobotFrameIpoMode.Base;
				}
				else
				{
					this.ConfigDatIpoMode = RobotFrameIpoMode.Cartesian;
				}
			}
			// The flange node is set whether or not the entries above parsed.
			m_ConfigDatNode = this.m_RobotVM.Controller.FlangeNode;	//Set up Flange Node to simplfy OFFS, PosCorr/MDB
			if (loadDirectlyToKukasim)
			{
				// Values reach the simulation frame only when the caller asks; otherwise they stay
				// in the ConfigDat properties.
				this.CopyConfigDat2Kukasim();
			}
		}
	}
}
