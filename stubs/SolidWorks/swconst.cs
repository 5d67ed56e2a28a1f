// Stand-in for SOLIDWORKS' interop assemblies: declarations written from the add-in's and connector's calls.

namespace SolidWorks.Interop.swconst
{
    /// <summary>
    /// Declares the SOLIDWORKS constant enumerations that the add-in, the connector and their tests
    /// name, each holding only the members those callers use. Every member takes the implicit value
    /// of its position, counting from zero, so numeric values can differ from those SOLIDWORKS
    /// assigns; only the names line up with the real interop enums.
    /// </summary>
    public enum swAddComponentConfigOptions_e
    {
        swAddComponentConfigOptions_CurrentSelectedConfig,
    }
    /// <summary>
    /// This enum declares no members here, unlike SOLIDWORKS, where it lists error codes, so only
    /// the type name can be used.
    /// </summary>
    public enum swAddMateError_e
    {
    }
    public enum swAlignDimensionType_e
    {
        swAlignDimensionType_AutoArrange,
    }
    public enum swAlignViewTypes_e
    {
        swAlignViewVerticalCenter,
        swAlignViewHorizontalCenter,
    }
    public enum swAnnotationType_e
    {
        swNote,
        swCenterLine,
        swCenterMarkSym,
        swDisplayDimension,
        swGTol,
        swTableAnnotation,
        swDatumTag,
    }
    public enum swAnnotationVisibilityState_e
    {
        swAnnotationHidden,
    }
    public enum swAutoInsertCenterMarkTypes_e
    {
        swAutoInsertCenterMarkTypes_Hole,
        swAutoInsertCenterMarkTypes_Slot,
    }
    public enum swBOMConfigurationAnchorType_e
    {
        swBOMConfigurationAnchor_TopLeft,
        swBOMConfigurationAnchor_TopRight,
    }
    public enum swBalloonFit_e
    {
        swBF_2Chars,
    }
    public enum swBalloonLayoutType_e
    {
        swDetailingBalloonLayout_Square,
    }
    public enum swBalloonStyle_e
    {
        swBS_Circular,
        swBS_Hexagon,
        swBS_Square,
        swBS_Triangle,
    }
    public enum swBalloonTextContent_e
    {
        swBalloonTextItemNumber,
    }
    public enum swBendAllowanceType_e
    {
        swBendAllowanceType_KFactor,
    }
    public enum swBodyOperationError_e
    {
        swBodyOperationNoError,
    }
    public enum swBodyOperationType_e
    {
        SWBODYCUT,
        SWBODYINTERSECT,
        SWBODYADD,
    }
    public enum swBodyType_e
    {
        swSolidBody,
        swSheetBody,
        swAllBodies,
    }
    public enum swBomType_e
    {
        swBomType_PartsOnly,
        swBomType_Indented,
        swBomType_TopLevelOnly,
    }
    public enum swBoundingBoxOptions_e
    {
        swBoundingBoxIncludeRefPlanes,
    }
    public enum swComponentSuppressionState_e
    {
        swComponentSuppressed,
        swComponentLightweight,
        swComponentFullyLightweight,
        swComponentFullyResolved,
        swComponentResolved,
    }
    public enum swComponentVisibilityState_e
    {
        swComponentHidden,
        swComponentVisible,
    }
    public enum swConfigurationType_e
    {
    }
    public enum swConstrainedStatus_e
    {
        swUnderConstrained,
        swUnknownConstraint,
        swFullyConstrained,
    }
    public enum swCosmeticThreadEndOptions_e
    {
        swCosmeticThreadThroughAll,
        swCosmeticThreadBlind,
    }
    public enum swCreateExplodeStepError_e
    {
    }
    public enum swCustomInfoAddResult_e
    {
        swCustomInfoAddResult_AddedOrChanged,
    }
    public enum swCustomInfoType_e
    {
        swCustomInfoText,
    }
    public enum swCustomPropertyAddOption_e
    {
        swCustomPropertyReplaceValue,
        swCustomPropertyDeleteAndAdd,
    }
    public enum swDeleteSelectionOptions_e
    {
        swDelete_Absorbed,
        swDelete_Children,
    }
    public enum swDetCircleShowType_e
    {
        swDetCircleCIRCLE,
    }
    public enum swDetViewStyle_e
    {
        swDetViewSTANDARD,
    }
    public enum swDimensionDrivenState_e
    {
        swDimensionDriven,
    }
    public enum swDimensionParamType_e
    {
        swDimensionParamTypeDoubleAngular,
    }
    public enum swDimensionTextParts_e
    {
        swDimensionTextPrefix,
        swDimensionTextSuffix,
        swDimensionTextCalloutAbove,
        swDimensionTextCalloutBelow,
        swDimensionTextAll,
    }
    public enum swDimensionType_e
    {
        swDiameterDimension,
        swRadialDimension,
        swAngularDimension,
    }
    public enum swDisplayMode_e
    {
        swHIDDEN_GREYED,
        swSHADED,
        swSHADED_EDGES,
        swWIREFRAME,
        swHIDDEN,
    }
    public enum swDisplayStateOpts_e
    {
        swSpecifyDisplayState,
    }
    public enum swDocumentTypes_e
    {
        /// <summary>
        /// In this stub swDocDRAWING is 0, swDocPART 1 and swDocASSEMBLY 2. In SOLIDWORKS swDocPART
        /// is 1, swDocASSEMBLY 2 and swDocDRAWING 3.
        /// </summary>
        swDocDRAWING,
        swDocPART,
        swDocASSEMBLY,
    }
    public enum swDraftFacePropagationType_e
    {
        swDraftFacePropagationType_Tangent,
        swDraftFacePropagationType_AllLoop,
        swDraftFacePropagationType_InnerLoop,
        swDraftFacePropagationType_OuterLoop,
        swDraftFacePropagationType_None,
    }
    public enum swDraftType_e
    {
        swNeutralPlaneDraft,
    }
    public enum swDrawingViewTypes_e
    {
        swDrawingSectionView,
        swDrawingDetailView,
        swDrawingNamedView,
        swDrawingSheet,
        swDrawingProjectedView,
        swDrawingStandardView,
    }
    public enum swDwgPaperSizes_e
    {
        swDwgPaperA4size,
        swDwgPaperA4sizeVertical,
        swDwgPaperA3size,
        swDwgPaperA2size,
        swDwgPaperA1size,
        swDwgPaperA0size,
        swDwgPaperAsize,
        swDwgPaperBsize,
        swDwgPaperCsize,
        swDwgPaperDsize,
        swDwgPapersUserDefined,
    }
    public enum swEditPartCommandStatus_e
    {
    }
    public enum swEndConditions_e
    {
        swEndCondBlind,
        swEndCondThroughAll,
        swEndCondThroughAllBoth,
        swEndCondUpToNext,
        swEndCondMidPlane,
    }
    public enum swExportDataFileType_e
    {
        swExportPdfData,
    }
    public enum swExportDataSheetsToExport_e
    {
        swExportData_ExportAllSheets,
    }
    public enum swFeatureError_e
    {
        swFeatureErrorNone,
    }
    public enum swFeatureSuppressionAction_e
    {
        swSuppressFeature,
        swUnSuppressFeature,
    }
    public enum swFeatureTreeFolderType_e
    {
        swFeatureTreeFolder_Containing,
    }
    /// <summary>
    /// This enum declares no members here, unlike SOLIDWORKS, where it lists load error flags.
    /// </summary>
    public enum swFileLoadError_e
    {
    }
    public enum swFileSaveError_e
    {
    }
    public enum swFileSaveWarning_e
    {
    }
    public enum swGtolGeomCharSymbol_e
    {
    }
    public enum swHelixDefinedBy_e
    {
        swHelixDefinedBy_HeightRevolutions,
        swHelixDefinedBy_HeightPitch,
        swHelixDefinedBy_Spiral,
        swHelixDefinedBy_PitchRevolutions,
    }
    public enum swImportModelItemsSource_e
    {
        swImportModelItemsFromEntireModel,
    }
    public enum swInConfigurationOpts_e
    {
        swThisConfiguration,
        swSpecifyConfiguration,
    }
    public enum swInsertAnnotation_e
    {
        swInsertDimensionsMarkedForDrawing,
        swInsertDimensionsNotMarkedForDrawing,
    }
    public enum swInsertNewPartErrorCode_e
    {
    }
    public enum swLeaderSide_e
    {
        swLS_SMART,
    }
    public enum swLeaderStyle_e
    {
        swNO_LEADER,
        swSTRAIGHT,
    }
    public enum swLengthUnit_e
    {
    }
    public enum swLoadAddinError_e
    {
    }
    public enum swMateAlign_e
    {
        swMateAlignALIGNED,
        swMateAlignANTI_ALIGNED,
        swMateAlignCLOSEST,
    }
    public enum swMateType_e
    {
        swMateCOINCIDENT,
        swMateCONCENTRIC,
        swMatePARALLEL,
        swMatePERPENDICULAR,
        swMateTANGENT,
        swMateDISTANCE,
        swMateANGLE,
        swMateLOCK,
        swMateWIDTH,
        swMateSLOT,
        swMateSYMMETRIC,
        swMatePROFILECENTER,
        swMateGEAR,
        swMateRACKPINION,
        swMateSCREW,
        swMateHINGE,
        swMateCAMFOLLOWER,
    }
    public enum swMateWidthOptions_e
    {
        swMateWidth_Centered,
    }
    public enum swObjectEquality
    {
        swObjectSame,
    }
    public enum swOpenDocOptions_e
    {
        swOpenDocOptions_Silent,
        swOpenDocOptions_ReadOnly,
    }
    public enum swRebuildOnActivation_e
    {
        swDontRebuildActiveDoc,
        swUserDecision,
    }
    public enum swRefPlaneReferenceConstraints_e
    {
        swRefPlaneReferenceConstraint_Distance,
        swRefPlaneReferenceConstraint_OptionFlip,
        swRefPlaneReferenceConstraint_Coincident,
    }
    public enum swRefPointType_e
    {
        swRefPoint_FaceCenter,
        swRefPoint_Intersection,
        swRefPoint_Projection,
        swRefPoint_AlongCurve_UseValue,
        swRefPoint_ArcOrEllipseCenter,
    }
    public enum swRevisionTableSymbolShape_e
    {
        swRevisionTable_TriangleSymbol,
    }
    public enum swSFSymType_e
    {
        swSFMachining_Req,
        swSFBasic,
    }
    public enum swSaveAsOptions_e
    {
        swSaveAsOptions_Silent,
        swSaveAsOptions_Copy,
    }
    public enum swSaveAsVersion_e
    {
        swSaveAsCurrentVersion,
    }
    public enum swSelectOption_e
    {
        swSelectOptionDefault,
    }
    public enum swSelectType_e
    {
        swSelFACES,
    }
    public enum swSetValueInConfiguration_e
    {
        swSetValue_InThisConfiguration,
        swSetValue_InSpecificConfigurations,
    }
    public enum swSetValueReturnStatus_e
    {
        swSetValue_Successful,
    }
    public enum swSketchSegments_e
    {
        swSketchLINE,
        swSketchARC,
        swSketchSPLINE,
        swSketchELLIPSE,
    }
    public enum swStandardViews_e
    {
        swIsometricView,
        swFrontView,
        swBackView,
        swLeftView,
        swRightView,
        swTopView,
        swBottomView,
    }
    public enum swStartConditions_e
    {
        swStartSketchPlane,
    }
    public enum swSuppressionError_e
    {
        swSuppressionChangeFailed,
    }
    public enum swSurfaceTypes_e
    {
        PLANE_TYPE,
        CYLINDER_TYPE,
        CONE_TYPE,
        SPHERE_TYPE,
        TORUS_TYPE,
    }
    public enum swTableAnnotationType_e
    {
        swTableAnnotation_HoleChart,
        swTableAnnotation_General,
    }
    public enum swTableItemInsertPosition_e
    {
        swTableItemInsertPosition_Before,
        swTableItemInsertPosition_After,
    }
    public enum swTolType_e
    {
        swTolSYMMETRIC,
        swTolLIMIT,
        swTolBASIC,
        swTolMETRIC,
        swTolBILAT,
        swTolNONE,
        swTolGENERAL,
        swTolGeneral,
    }
    public enum swUserPreferenceIntegerValue_e
    {
        swDetailingDimensionBoldText,
        swDetailingArrowStyle,
        swDetailingDimensionDecimalFormat,
        swUnitsLinear,
    }
    public enum swUserPreferenceOption_e
    {
        swDetailingNoOptionSpecified,
        swDetailingDiameterDimension,
        swDetailingRadiusDimension,
        swDetailingHoleDimension,
    }
    public enum swUserPreferenceStringValue_e
    {
        swDefaultTemplateDrawing,
        swDefaultTemplatePart,
        swDefaultTemplateAssembly,
        swFileLocationsDocumentTemplates,
        swFileLocationsSheetFormat,
        swFileLocationsBOMTemplates,
    }
    public enum swUserPreferenceToggle_e
    {
        swSketchOverdefiningDimsPromptToSetState,
        swSketchOverdefiningDimsSetDrivenByDefault,
        swInputDimValOnCreate,
        swSketchInference,
    }
    public enum swViewEntityType_e
    {
        swViewEntityType_Edge,
        swViewEntityType_Vertex,
        swViewEntityType_Face,
    }
}
