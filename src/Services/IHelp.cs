/*
 * Assigns fixed help page numbers to help topics and declares the IHelp service that displays a
 * page by number. eHelpID groups topics in numeric blocks: job map and licenses below 100,
 * simulation in the 100s, settings in the 200s, utilities in the 400s, commands from 500, CNC from
 * 550, further command families from 600 to 756, and errors from 900. eIDH_NOHELP is -1 and lies
 * outside every block, while eIDH_MAIN is 0 and so is also the value of an unset eHelpID.
 */
namespace NordaVio.Applications.Services
{

    #region -------------------- Enum eHelpID ---------------------------
    // ========================================================================
    public enum eHelpID
    {
        // NOT USED
        eIDH_NOHELP = -1,

        // Main
        eIDH_MAIN = 0,

        // jobmap
        eIDH_AP_INFO_JOBMAP = 1,
        eIDH_AP_JOB_DEFINE = 2,
        eIDH_AP_JOB_INFO = 3,
        eIDH_AP_INIT_JOBMAP = 4,
        eIDH_AP_SELECT_JOBINIT = 5,
        eIDH_AP_CUSTOMIZE_TOOLBAR = 6,    

        /// <summary>
        /// License pages take 90 to 92, between the job map entries at 1 to 6 and the simulation
        /// block at 100.
        /// </summary>
        eIDH_LICENSES = 90,
        eIDH_LICENSES_INQUIRE = 91,
        eIDH_LICENSES_SHOW = 92,

        // run simulation
        eIDH_AP_RUN_SIMULATION = 100,
        /// <summary>
        /// An AP entry at 100 is followed by BT, CR, ST, AT and IM variants on consecutive numbers
        /// 101 to 105.
        /// </summary>
        eIDH_BT_RUN_SIMULATION = 101,
        eIDH_CR_RUN_SIMULATION = 102,
        eIDH_ST_RUN_SIMULATION = 103,
        eIDH_AT_RUN_SIMULATION = 104,
        eIDH_IM_RUN_SIMULATION = 105,

        // settings
        eIDH_AP_SETTINGS_COLLISION  = 201,
        eIDH_AP_SETTINGS_ADDITIONAL = 202,
        eIDH_AP_SETTINGS_GENERAL    = 203,
        eIDH_AP_SETTINGS_JOB        = 204,
        eIDH_AP_SETTINGS_CFP        = 205,

        /// <summary>
        /// Settings for each prefix start on a multiple of ten: BT at 211, CR at 221, ST at 231, AT
        /// at 241 and IM at 251, leaving room for ten pages each.
        /// </summary>
        eIDH_BT_SETTINGS_COLLISION  = 211,
        eIDH_BT_SETTINGS_FXM_FILE   = 212,
        eIDH_CR_SETTINGS_COLLISION  = 221,
        eIDH_CR_SETTINGS_MILLING    = 222,
        eIDH_CR_SETTINGS_FILTER     = 223,
        eIDH_CR_SETTINGS_KRL        = 224,
        eIDH_CR_SETTINGS_MOTION     = 225,
        eIDH_ST_SETTINGS_COLLISION  = 231,
        eIDH_AT_SETTINGS_COLLISION  = 241,
        eIDH_AT_SETTINGS_GENERAL    = 242,
        eIDH_IM_SETTINGS_COLLISION  = 251,

        // utilities
        eIDH_UTIL_ROBOT             = 401,

        eIDH_UTIL_SYNC_TOOLS        = 402,
        eIDH_UTIL_SYNC_BASES        = 403,

        eIDH_UTIL_IMPORT_KRLPROG    = 404,
        eIDH_UTIL_IMPORT_RSLPOINTS  = 405,
        eIDH_UTIL_IMPORT_CSVPOINTS  = 406,
        eIDH_UTIL_IMPORT_POINTS     = 407,
        eIDH_UTIL_IMPORT_ROBCAD     = 408,

        eIDH_UTIL_ASSIGN_TOKEN      = 410,
        eIDH_UTIL_ENV_CALIB         = 411, // calibrate ITS in workcell (box, cages)
        eIDH_UTIL_CAD_IMPORT        = 412,
        eIDH_UTIL_GEO_CLEANUP       = 413,
        eIDH_UTIL_CLEANUP_LAYOUT    = 414,
        eIDH_UTIL_GEN_BOM           = 415,
        eIDH_UTIL_DRAW_WORKSPACE    = 416,
        eIDH_UTIL_VIEW_LOGFILE      = 417,
        eIDH_UTIL_TRANSFMGR         = 418,
        eIDH_UTIL_SET_LIGHTS        = 419,

        eIDH_UTIL_CHECK_POINTS        = 421,
        eIDH_UTIL_MANIPULATE_POINTS   = 422,

        /// <summary>
        /// Its explicit 423 fixes its value, so this member keeps that number wherever its line
        /// sits.
        /// </summary>
        eIDH_BT_CFP_WIZARD            = 423,

        /// <summary>
        /// 420 and 424 are left free in this range, and after 438 the values jump to 461 and then
        /// 471.
        /// </summary>
        eIDH_UTIL_CYCLETIME = 425,
        eIDH_UTIL_LOADMADA  = 426,
        eIDH_UTIL_UPDATE_LAYOUT = 427,

        eIDH_UTIL_RENAME_COMP = 428,
        eIDH_UTIL_RENAME_ITEM = 429,
        eIDH_UTIL_CALC_BBOX   = 430,
        eIDH_UTIL_TOOLSTABLE  = 431,
        eIDH_UTIL_VERIFYCNC   = 432, // verify cnc code (not implemented)
        eIDH_UTIL_CLEANUPCNC  = 433, // cleanup cnc table(not implemented)
        eIDH_UTIL_LQFIT       = 434, // least square fit (not implemented)
        eIDH_UTIL_ANALYSEPOINTS  = 435, // RoboDK, analyse points (not implemented)
        eIDH_UTIL_CALCLOADDATA   = 436, // calculate load data (not implemented)
        eIDH_UTIL_ROBOTVARS      = 437,
        eIDH_UTIL_VIEWFOLDERS    = 438, // view folders and files
        eIDH_UTIL_MULTIPLYSEAM   = 461, // ArcTech, multiply seam
        eIDH_UTIL_ORTHOGONAL     = 471, // ArcTech, orthogonal
        eIDH_UTIL_ASSIGNPOINTS   = 472, // Axis-Cnc, assign points
        eIDH_UTIL_GETIMAGES      = 473, // Axis-Cnc, get all images from roller file

        // commands
        eIDH_AP_MOT_CMD    = 502,
        /// <summary>
        /// Command values are listed out of order (502, 505, 501, 503 and so on). A member added
        /// here without a number would take 503 from the one before it and share its value with
        /// eIDH_AP_FLD_CMD, so each new member needs an explicit number.
        /// </summary>
        eIDH_AP_PAR_CMD    = 505,
        eIDH_AP_KRL_CMD    = 501,
        eIDH_AP_FLD_CMD    = 503,
        eIDH_AP_MSG_CMD    = 510,
        eIDH_AP_CFP_CMD    = 509,
        eIDH_AP_LOGIC_CMD  = 511,
        eIDH_AP_SUB_CMD    = 512,
        eIDH_AP_PATH_CMD   = 513,

        /// <summary>
        /// These fill 506 to 508, the gap the AP block leaves between 505 and 509.
        /// </summary>
        eIDH_BT_PAR_CMD    = 506,
        eIDH_CR_PAR_CMD    = 507,
        eIDH_ST_PAR_CMD    = 508,

        // CNC parameterization strategy
        eIDH_CNC_FIXED_TABLE_ABC = 550,
        eIDH_CNC_FIXED_TABLE_IJK = 551,
        eIDH_CNC_TURNTABLE_IJK = 552,
        eIDH_CNC_TURNTABLE_ABC = 553,
        eIDH_CNC_TURNTABLE_XY_IJK = 554,
        eIDH_CNC_TURNTABLE_XY_ABC = 555,
        eIDH_CNC_LINAXIS_IJK = 556,
        eIDH_CNC_LINAXIS_ABC = 557,
        eIDH_CNC_DKP_IJK = 558,
        eIDH_CNC_DKP_ABC = 559,

        // CNC interpreter commands
        eIDH_CNC_CMD = 570,
        eIDH_CNC_READ = 571,
        eIDH_CNC_FILTER = 572,
        eIDH_CNC_PARAMETERS = 573,
        eIDH_CNC_STRATEGY = 574,
        eIDH_CNC_STATISTICS = 575,
        eIDH_CNC_FINISHED = 576,

        // Bendtech wizards
        eIDH_BT_GET_WIZARD = 600,
        eIDH_BT_MEAS_WIZARD = 601,

        // Bendtech commands
        eIDH_BT_INIT_CMD = 603,
        /// <summary>
        /// Bendtech command numbers run unbroken from 603 to 621; 602 is unused and 622 holds a
        /// wizard.
        /// </summary>
        eIDH_BT_GET_CMD = 604,
        eIDH_BT_MEAS_CMD = 605,
        eIDH_BT_CENTER_CMD = 606,
        eIDH_BT_SEQ_CMD = 607,

        eIDH_BT_APPROACH_CMD = 608,
        eIDH_BT_BEND_CMD = 609,
        eIDH_BT_PRESS_CMD = 610,
        eIDH_BT_LIFT_CMD = 611,
        eIDH_BT_MOVEREGRIP_CMD = 612,
        eIDH_BT_VACUREGRIP_CMD = 613,
        eIDH_BT_GRIPPER_CMD = 614,
        eIDH_BT_PUT_CMD = 615,
        eIDH_BT_LINEUP_CMD = 616,
        eIDH_BT_CHECKPALLET_CMD = 617,
        eIDH_BT_RESET_STATIONS_CMD = 618,
        eIDH_BT_PRESS_MOVE_CMD = 619,
        eIDH_BT_INIT_GRIPPER_CMD = 620,
        eIDH_BT_INIT_BENDTECH_CMD = 621,
        eIDH_BT_PALLETIZE_WIZARD = 622,

        // ArcTech commands
        eIDH_AT_ARCONPTP_DIGITAL_CMD  = 650,
        eIDH_AT_ARCONLIN_DIGITAL_CMD  = 651,
        eIDH_AT_ARCSWITCHLIN_DIGITAL_CMD = 652,
        eIDH_AT_ARCOFFLIN_DIGITAL_CMD = 653,

        eIDH_AT_ARCONPTP_ANALOG_CMD  = 654,
        eIDH_AT_ARCONLIN_ANALOG_CMD  = 655,
        eIDH_AT_ARCSWITCHLIN_ANALOG_CMD = 656,
        eIDH_AT_ARCOFFLIN_ANALOG_CMD = 657,

        eIDH_AT_ARCSEAM_CMD = 658,

        eIDH_AT_ARC_SEARCH_PTP_CMD = 659,
        /// <summary>
        /// After 659 the ArcTech block continues at 670, leaving 660 to 669 free.
        /// </summary>
        eIDH_AT_ARC_SEARCH_LIN_CMD = 670,
        eIDH_AT_ARC_CORR_OFF       = 671,
        eIDH_AT_ARC_CORR_1D        = 672,
        eIDH_AT_ARC_CORR_2D        = 673,
        eIDH_AT_ARC_CORR_3D        = 674,
        eIDH_AT_ARC_CORR_FREE      = 675,
        eIDH_AT_TOUCH_SENSE        = 676,


        eIDH_IM_PAR_CMD    = 700,
        eIDH_IM_START      = 701,
        eIDH_IM_MEASURE    = 702,
        eIDH_IM_END        = 703,

        eIDH_CT_COATROTOR       = 750,
        eIDH_CT_GUNCONTROL      = 751,
        eIDH_CT_GUNOFF          = 752,
        eIDH_CT_GUNON           = 753,
        eIDH_CT_INIT            = 754,
        eIDH_CT_TOOLCHANGE      = 755,
        eIDH_CT_SETTINGS        = 756,

        // error messages
        eIDH_ERR_GENERAL        = 900,
        /// <summary>
        /// Error pages run consecutively from 900 to 912.
        /// </summary>
        eIDH_ERR_SINGULARITY    = 901,
        eIDH_ERR_COLLISION      = 902,
        eIDH_ERR_INVALIDFORMAT  = 903,
        eIDH_ERR_FILEIO         = 904,
        eIDH_ERR_APPLICATION    = 905,
        eIDH_ERR_PYTHON         = 906,
        eIDH_ERR_JOBMAP         = 907,
        eIDH_ERR_TOOLSBASES     = 908,
        eIDH_ERR_POSITIONS      = 909,
        eIDH_ERR_LAYOUT         = 910,
        eIDH_ERR_READCNC        = 911,
        eIDH_ERR_LICENSES       = 912,

        /// <summary>
        /// 999 stands apart from the 900 to 912 error block.
        /// </summary>
        eIDH_ERR_PAGE_NOT_FOUND = 999,
    };
    #endregion

    // ================================================================================================
    // Interface IHelp
    // ================================================================================================

    #region -------------------------------- IHelp ----------------------------------
    public interface IHelp
    {
        /// <summary>
        /// The int overload accepts raw numbers, including ones with no eHelpID name; an eHelpID
        /// converts to the same number with an (int) cast, so eIDH_ERR_COLLISION becomes 902.
        /// </summary>
        void DisplayNr(int helpId);
        void DisplayNr(eHelpID helpId);
    }
    #endregion
}
