// Stand-in for SOLIDWORKS' interop assemblies: declarations written from the add-in's and connector's calls.
using SolidWorks.Interop.cosworks;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swdimxpert;
using SolidWorks.Interop.swmotionstudy;

namespace SolidWorks.Interop.sldworks
{
    public interface AngleMateFeatureData
    {
        object EntitiesToMate { get; set; }
        int MateAlignment { get; set; }
        bool IsAdvancedMate { get; set; }
        double MinimumAngle { get; set; }
        double MaximumAngle { get; set; }
        double Angle { get; set; }
        bool FlipDimension { get; set; }
    }
    public interface Annotation : IAnnotation
    {
    }
    public interface AssemblyDoc
    {
        object GetBox(int a);
        InterferenceDetectionMgr InterferenceDetectionManager { get; }
        object GetEditTargetComponent();
        void EditAssembly();
        int InsertNewPart2(string a, object b);
        int InsertNewVirtualPart(object a, out Component2 b);
        int EditPart2(bool a, bool b, ref int c);
        void EditRebuild();
        object GetComponents(bool a);
        void UnfixComponent();
        Mate2 AddMate5(int a, int b, bool c, double d, double e, double f, double g, double h, double i, double j, double k, bool l, bool m, int n, out int o);
        object AddComponents3(string[] a, double[] b, string[] c);
        void FixComponent();
        object GetExplodedViewNames2(string a);
        bool ShowExploded2(bool a, string b);
        bool CreateExplodedView();
        bool AutoExplode();
        Component2 AddComponent5(string a, int b, string c, bool d, string e, double f, double g, double h);
        object CreateMateData(int a);
        object CreateMate(object a);
        object FeatureByName(string a);
        object GetExplodedViewNames();
        DragOperator GetDragOperator();
        int GetComponentCount(bool a);
        bool InsertDerivedPattern();
        object MirrorComponents3(object a, object b, object c, bool d, object e, bool f, object g, int h, string i, string j, int k, bool l, bool m, bool n);
    }
    public interface AutoBalloonOptions
    {
        int Layout { get; set; }
        bool IgnoreMultiple { get; set; }
        int Style { get; set; }
        int Size { get; set; }
        int UpperTextContent { get; set; }
    }
    public interface Body2 : IBody2
    {
    }
    public interface BomFeature
    {
        object GetTableAnnotations();
    }
    public interface BomTableAnnotation
    {
        string GetColumnCustomProperty(int a);
        object GetModelPathNames(int a, out object b, out object c);
    }
    public interface CamFollowerMateFeatureData
    {
        object this[int index] { get; set; }
        int MateAlignment { get; set; }
    }
    public interface CenterMark
    {
        object GetPosition(int a);
        bool Select(bool a, object b);
    }
    public interface Centerline
    {
        object GetAnnotation();
    }
    public interface ChamferFeatureData2
    {
        object Type { get; }
        double GetEdgeChamferDistance(int a);
        double EdgeChamferAngle { get; }
    }
    public interface CircularPatternFeatureData
    {
        double Spacing { get; }
        object TotalInstances { get; }
        object EqualSpacing { get; }
        int GetSkippedItemCount();
    }
    public interface Component2
    {
        bool Select4(bool a, object b, bool c);
        void SetMaterialPropertyValues2(double[] a, int b, object c);
        string Name2 { get; set; }
        bool IsSuppressed();
        object GetModelDoc2();
        string GetPathName();
        object GetBox(bool a, bool b);
        Component2 GetParent();
        Feature FirstFeature();
        Feature FeatureByName(string a);
        bool IsVirtual { get; }
        int ListExternalFileReferencesCount();
        void ListExternalFileReferences2(out object a, out object b, out object c, out object d, out object e, out object f, out object g, out int h, out string i);
        bool SaveVirtualComponent(string a);
        bool IsFixed();
        MathTransform Transform2 { get; set; }
        string ReferencedConfiguration { get; set; }
        int GetSuppression2();
        int Visible { get; set; }
        object GetBodies3(int a, out object b);
        bool SetVisibilityInAsmDisplayStates(int a, int b, string[] c);
        object GetMates();
        Entity IGetCorrespondingEntity(Entity a);
        int SetSuppression2(int a);
        bool ExcludeFromBOM { get; }
        object GetChildren();
    }
    public interface Configuration
    {
        string Name { get; set; }
        bool IsDerived();
        View GetParent();
        string Description { get; set; }
        CustomPropertyManager CustomPropertyManager { get; }
        object GetDisplayStates();
        int Type { get; }
        int GetNumberOfExplodeSteps();
        bool DeleteExplodeStep(string a);
        object GetExplodeStep(int a);
        object AddRadialExplodeStep(double a, double b, bool c, out int d);
        object AddExplodeStep2(double a, int b, bool c, double d, int e, bool f, bool g, bool h, out int i);
        bool CreateDisplayState(string a);
        bool ApplyDisplayState(string a);
        bool RenameDisplayState(string a, string b);
        bool DeleteDisplayState(string a);
        object GetComponentConfigName(string a);
        bool GetComponentSuppressionState(string a);
        Component2 GetRootComponent3(bool a);
    }
    public interface ConfigurationManager
    {
        Configuration ActiveConfiguration { get; }
        Configuration AddConfiguration2(string a, string b, string c, int d, string e, string f, bool g);
        bool LinkDisplayStatesToConfigurations { get; }
    }
    public interface CosmeticThreadFeatureData
    {
        string Size { get; }
        double Diameter { get; }
        double BlindDepth { get; }
        object EndCondition { get; }
        string ThreadCallout { get; set; }
        void AccessSelections(ModelDoc2 a, object b);
        void ReleaseSelectionAccess();
    }
    public interface Curve
    {
        bool IsCircle();
        object CircleParams { get; }
        bool IsLine();
        object LineParams { get; }
        double GetLength3(double a, double b);
        object Evaluate2(double a, int b);
    }
    public interface CurveParamData
    {
        object StartPoint { get; }
        object EndPoint { get; }
        double UMinValue { get; }
        double UMaxValue { get; }
    }
    public interface CustomBendAllowance
    {
        int Type { get; set; }
        double KFactor { get; set; }
    }
    public interface CustomPropertyManager
    {
        void Get6(object a, bool b, out string c, out string d, out bool e, out bool f);
        object GetNames();
        void Add3(object a, int b, string c, int d);
        void Delete2(object a);
        int Count { get; }
    }
    public interface DatumTag
    {
        string GetLabel();
        void SetLabel(string a);
        object GetAnnotation();
    }
    public interface DesignTable
    {
        bool Attach();
        int GetRowCount();
        int GetColumnCount();
        string GetHeaderText(int a);
        string GetEntryText(int a, int b);
        void Detach();
    }
    public interface DetailCircle
    {
        string GetName();
        bool Select(bool a, object b);
        bool SetParameters(double a, double b, double c);
        bool SetLabel(string a);
    }
    public interface Dimension : IDimension
    {
        int GetArcEndCondition(int a);
    }
    public interface DimensionTolerance
    {
        bool SetValues2(double a, double b, int c, object d);
        bool SetValues(double a, double b);
        int Type { get; set; }
        void SetFitValues(string a, string b);
        double GetMinValue();
        double GetMaxValue();
    }
    public interface DisplayData
    {
        int GetLineCount();
        object GetLineAtIndex(int a);
        int GetTextCount();
        object GetTextPositionAtIndex(int a);
        double GetTextHeightAtIndex(int a);
        string GetTextAtIndex(int a);
        double GetTextInBoxWidthAtIndex(int a);
        double GetTextAngleAtIndex(int a);
    }
    public interface DisplayDimension : IDisplayDimension
    {
    }
    public interface DisplayStateSetting
    {
        int Option { get; set; }
        string[] Names { get; set; }
        Component2[] Entities { get; set; }
    }
    public interface DistanceMateFeatureData
    {
        object EntitiesToMate { get; set; }
        int MateAlignment { get; set; }
        bool IsAdvancedMate { get; set; }
        double MinimumDistance { get; set; }
        double MaximumDistance { get; set; }
        double Distance { get; set; }
        bool FlipDimension { get; set; }
    }
    public interface DrSection
    {
        string GetName();
        void SetReversedCutDirection(bool a);
        bool GetReversedCutDirection();
        int SetLabel2(string a);
        void SetPartialSection(bool a);
        double SectionDepth { get; set; }
        bool ExcludeFasteners { get; set; }
        object GetView();
        object GetLineInfo();
    }
    public interface DraftFeatureData2
    {
        double Angle { get; }
        bool ReverseDirection { get; }
        int Type { get; }
        object FacePropagation { get; }
    }
    public interface DragOperator
    {
        bool AddComponent(Component2 a, bool b);
        int TransformType { get; set; }
        bool CollisionDetectionEnabled { get; set; }
        bool DynamicClearanceEnabled { get; set; }
        bool BeginDrag();
        bool Drag(MathTransform a);
        void EndDrag();
    }
    public interface DrawingDoc
    {
        /// <summary>
        /// The real DrawingDoc declares no default indexer. Its Sheet property is indexed by sheet
        /// name. In this stub, that lookup is this indexer plus the dynamic Sheet property below.
        /// </summary>
        Sheet this[string name] { get; }
        bool ActivateSheet(string a);
        void ActivateView(string a);
        Sheet GetCurrentSheet();
        object GetSheetNames();
        bool SetupSheet5(string a, int b, int c, double d, double e, bool f, object g, double h, double i, string j, bool k);
        int AddOrdinateDimension2(int a, double b, double c, int d);
        void EditOrdinate();
        object InsertModelAnnotations3(int a, int b, bool c, bool d, bool e, bool f);
        object AddHoleCallout2(double a, double b, int c);
        TableAnnotation InsertTableAnnotation2(bool a, object b, object c, int d, string e, int f, int g);
        bool Create1stAngleViews2(string a);
        bool Create3rdAngleViews2(string a);
        View CreateDrawViewFromModelView3(string a, string b, object c, object d, double e);
        object GetViews();
        void ReorderSheets(string[] a);
        object GetFirstView();
        object ActiveDrawingView { get; }
        View CreateSectionViewAt5(double a, double b, int c, string d, int e, object f, double g);
        object CreateDetailViewAt4(double a, double b, int c, int d, object e, object f, string g, int h, bool i, bool j, bool k, int l);
        bool CreateBreakOutSection(double a);
        void BreakView();
        bool NewSheet4(string a, int b, int c, double d, double e, bool f, string g, double h, double i, string j, int k, int l, int m, int n, int o, int p);
        View CreateUnfoldedViewAt3(object a, object b, int c, bool d);
        object CreateAuxiliaryViewAt2(double a, double b, int c, bool d, string e, bool f, bool g);
        dynamic Sheet { get; }
        void AutoInsertCenterMarks2(int a, int b, bool c, bool d, bool e, double f, double g, bool h, bool i, int j);
        object InsertCenterLine2();
        void EditTemplate();
        void EditSheet();
        object FeatureByName(string a);
        Note InsertRevisionSymbol(double a, double b);
        bool CreateLayer2(string a, string b, int c, int d, int e, bool f, bool g);
        bool SetCurrentLayer(string a);
        void SetLineColor(int a);
        void SetLineStyle(string a);
        void SetLineWidth(int a);
        AutoBalloonOptions CreateAutoBalloonOptions();
        object AutoBalloon5(AutoBalloonOptions a);
    }
    public interface Edge
    {
        Curve GetCurve();
        object GetCurveParams2();
        object GetTwoAdjacentFaces2();
        CurveParamData GetCurveParams3();
        object GetStartVertex();
        object GetEndVertex();
        object GetClosestPointOn(double a, double b, double c);
    }
    public interface Entity
    {
        bool Select4(bool a, object b);
        object GetComponent();
    }
    public interface EquationMgr
    {
        /// <summary>
        /// The real EquationMgr exposes Value and Equation as COM indexed properties. In this stub,
        /// they are a plain indexer, two dynamic properties whose members are resolved only at run
        /// time, and the get_Equation and set_Equation methods.
        /// </summary>
        double this[int index] { get; }
        int GetCount();
        dynamic Equation { get; }
        int Add2(int a, string b, bool c);
        void EvaluateAll();
        dynamic Value { get; }
        string get_Equation(int a);
        bool get_GlobalVariable(int a);
        void set_Equation(int a, string b);
    }
    public interface ExplodeStep
    {
        double ExplodeDistance { get; set; }
        double RotationAngle { get; set; }
        bool ReverseTranslationDirection { get; set; }
        string Name { get; }
        int GetNumOfComponents();
        string GetComponentName(int a);
        int ExplodeStepType { get; }
        object GetExplodeDirection(out int a);
        void SetExplodeDirection(object a, int b);
    }
    public interface ExportPdfData
    {
        void SetSheets(int a, string[] b);
        bool ViewPdfAfterSaving { get; set; }
    }
    public interface ExtrudeFeatureData2
    {
        bool AccessSelections(ModelDoc2 a, object b);
        bool AssemblyFeatureScope { get; set; }
        bool AutoSelectComponents { get; set; }
        Component2[] FeatureScopeBodies { get; set; }
        void ReleaseSelectionAccess();
        bool IsBossFeature();
        bool BothDirections { get; }
        object GetEndCondition(bool a);
        double GetDepth(bool a);
        bool GetDraftWhileExtruding(bool a);
        double GetDraftAngle(bool a);
        bool GetDraftOutward(bool a);
        bool ReverseDirection { get; }
        bool FlipSideToCut { get; }
        int FromType { get; }
        double FromOffsetDistance { get; }
        bool FromOffsetReverse { get; }
        bool Merge { get; }
        bool IsThinFeature();
        double GetWallThickness(bool a);
        int GetContoursCount();
    }
    public interface Face2
    {
        Surface GetSurface();
        object Normal { get; }
        object GetBox();
        object GetEdges();
        object GetFeature();
        double[] MaterialPropertyValues { get; set; }
        double GetArea();
        object GetClosestPointOn(double a, double b, double c);
        object GetTessTriangles(bool a);
        object GetTessNorms();
        bool IsSame(Face2 a);
        int GetLoopCount();
        object GetLoops();
        bool FaceInSurfaceSense();
    }
    public interface Feature
    {
        int GetErrorCode2(out bool a);
        string Name { get; set; }
        void SetMaterialPropertyValues2(double[] a, int b, object c);
        dynamic GetSpecificFeature2();
        string GetTypeName2();
        bool Select2(bool a, int b);
        object GetNextFeature();
        object GetDefinition();
        bool IsSuppressed();
        bool ModifyDefinition(object a, ModelDoc2 b, object c);
        int GetFaceCount();
        object GetFirstSubFeature();
        object GetNextSubFeature();
        object GetFirstDisplayDimension();
        object GetNextDisplayDimension(object a);
        object GetParents();
        object GetFaces();
        bool SetSuppression2(int a, int b, object c);
        object IsSuppressed2(int a, string[] b);
    }
    public interface FeatureFolder
    {
        object GetFeatures();
    }
    public interface FeatureManager
    {
        StructuralMemberGroup CreateStructuralMemberGroup();
        Feature InsertStructuralWeldment5(string a, int b, bool c, StructuralMemberGroup[] d, string e);
        Feature FeatureExtrusion3(bool a, bool b, bool c, int d, int e, double f, double g, bool h, bool i, bool j, bool k, double l, int m, bool n, bool o, bool p, bool q, bool r, bool s, bool t, int u, int v, bool w);
        Feature FeatureCut4(bool a, bool b, bool c, int d, int e, double f, double g, bool h, bool i, bool j, bool k, double l, int m, bool n, bool o, bool p, bool q, bool r, bool s, bool t, bool u, bool v, bool w, int x, int y, bool z, bool p26);
        bool EnableFeatureTree { get; set; }
        bool EnableFeatureTreeWindow { get; set; }
        CustomBendAllowance CreateCustomBendAllowance();
        Feature InsertSheetMetalBaseFlange2(double a, bool b, double c, double d, int e, bool f, int g, int h, int i, CustomBendAllowance j, bool k, int l, double m, double n, double o, bool p, bool q, bool r, bool s);
        bool InsertConvertToSheetMetal2(double a, bool b, bool c, double d, double e, int f, double g, int h, double i, bool j);
        object PreSplitBody2();
        void PostSplitBody2(Body2[] a, bool b, object c, string[] d, string e);
        void PostSplitBody(Body2[] a, bool b, object c, string[] d);
        Feature InsertMoveCopyBody2(double a, double b, double c, int d, double e, double f, double g, double h, double i, double j, bool k, int l);
        Feature InsertDeleteBody2(bool a);
        void CreateSaveBodyFeature(Body2[] a, string[] b, string c, bool d, bool e);
        Feature InsertMoveFace3(int a, bool b, int c, double d, object e, object f, int g, int h);
        Feature FeatureBossThicken(double a, int b, int c, bool d, bool e, bool f, bool g);
        Feature InsertSewRefSurface(bool a, bool b, bool c, double d, int e);
        Feature InsertMirrorFeature2(bool a, bool b, bool c, bool d, int e);
        Feature InsertCosmeticThread3(int a, string b, string c, double d, int e, double f, string g);
        Feature InsertCosmeticThread2(int a, double b, double c, string d);
        object InsertReferencePoint(int a, int b, double c, int d);
        object InsertCoordinateSystem(bool a, bool b, bool c);
        View InsertFeatureTreeFolder2(int a);
        Feature FeatureLinearPattern5(int a, double b, int c, double d, bool e, bool f, string g, string h, bool i, bool j, bool k, bool l, bool m, bool n, bool o, bool p, bool q, bool r, int s, int t, bool u, bool v);
        object FeatureFillet3(int a, double b, int c, int d, int e, int f, int g, object h, object i, object j, object k, object l, object m, object n);
        Feature InsertMultiFaceDraft(double a, bool b, bool c, int d, bool e, bool f);
        Feature FeatureCircularPattern5(int a, double b, bool c, string d, bool e, bool f, bool g, bool h, bool i, bool j, int k, double l, string m, bool n);
        object GetFeatures(bool a);
        Feature FeatureRevolve2(bool a, bool b, bool c, bool d, bool e, bool f, int g, int h, double i, int j, bool k, bool l, int m, int n, int o, int p, int q, bool r, bool s, bool t);
        object InsertRefPlane(int a, double b, int c, int d, int e, int f);
        Feature InsertFeatureChamfer(int a, int b, double c, double d, double e, int f, int g, int h);
        Feature HoleWizard5(int a, int b, int c, string d, short e, double f, double g, int h, int i, int j, int k, int l, int m, double n, int o, int p, int q, int r, int s, int t, string u, bool v, bool w, bool x, bool y, bool z, bool p26);
        object GetFeatureCount(bool a);
        Feature InsertCombineFeature(int a, Body2 b, object[] c);
        Feature InsertDerivedPattern2();
    }
    /// <summary>
    /// The real Frame also has menu, toolbar and model-window members. This stub declares only the
    /// window-handle and status-bar calls.
    /// </summary>
    public interface Frame
    {
        long GetHWndx64();
        int GetHWnd();
        void SetStatusBarText(string a);
    }
    public interface GearMateFeatureData
    {
        object EntitiesToMate { get; set; }
        double GearRatioNumerator { get; set; }
        double GearRatioDenominator { get; set; }
        bool Reverse { get; set; }
    }
    public interface Gtol
    {
        object GetFrameValues(object a);
        string GetText(int a);
        void SetText(int a, object b);
        bool IsAttached();
        void SetFrameSymbols2(int a, string b, bool c, string d, bool e, string f, string g, string h, string i);
        void SetFrameValues2(int a, string b, string c, string d, string e, string f);
        object GetAnnotation();
        object GetFrameSymbols3(object a);
        object GetFrameSymbols(object a);
        short GetFrameCount();
    }
    public interface HingeMateFeatureData
    {
        object this[int index] { get; set; }
        int MateAlignment { get; set; }
        bool AngleSelection { get; set; }
        double MinVal { get; set; }
        double MaxVal { get; set; }
        double Angle { get; set; }
    }
    public interface IAnnotation
    {
        string GetText(int a);
        string Layer { get; set; }
        object GetDimXpertFeature();
        bool IsDimXpert();
        int GetType();
        object GetPosition();
        bool SetPosition2(double a, double b, double c);
        string GetName();
        object GetSpecificAnnotation();
        bool Select3(bool a, object b);
        bool SetTextFormat(int a, bool b, TextFormat c);
        int Color { get; set; }
        int OwnerType { get; }
        int Visible { get; }
        bool IsDangling();
        int GetAttachedEntityCount3();
        bool GetLeader();
        int GetLeaderCount();
        object GetDisplayData();
        object GetTextFormat(int a);
        object GetLeaderPointsAtIndex(int a);
        bool SetLeaderAttachmentPointAtIndex(int a, double b, double c, double d);
        object GetAttachedEntities3();
        void SetLeader3(int a, int b, bool c, bool d, bool e, bool f);
    }
    public interface IBody2
    {
        int GetType();
        string Name { get; }
        bool Select2(bool a, SelectData b);
        object GetFaces();
        object GetMassProperties(double a);
        object GetEdges();
        object GetBodyBox();
        object Copy();
        object Operations2(int a, Body2 b, out int c);
        int GetFaceCount();
        bool GetExtremePoint(double a, double b, double c, out double d, out double e, out double f);
        object GetEdgeCount();
    }
    public interface IDimension
    {
        int GetType();
        int SetArcEndCondition(int a, int b);
        string FullName { get; }
        double SystemValue { get; }
        string Name { get; }
        object GetSystemValue3(int a, object b);
        int DrivenState { get; }
        int SetSystemValue3(double a, int b, object c);
        DimensionTolerance Tolerance { get; }
        object GetValue3(int a, string[] b);
        double Value { get; }
    }
    public interface IDisplayDimension
    {
        int GetType();
        bool IsHoleCallout();
        void SetText(int a, object b);
        Dimension GetDimension2(int a);
        object GetAnnotation();
        bool CenterText { get; set; }
        string GetText(int a);
        bool IsReferenceDim();
        int Type2 { get; }
        DisplayDimension GetNext5();
        int GetPrimaryPrecision2();
        void SetPrecision3(int a, int b, int c, int d);
        void AutoJogOrdinate();
        void SetPrecision(bool a, int b, int c, int d, int e);
    }
    public interface IModelDoc2
    {
        int GetType();
        void ForceRebuild3(bool a);
        ModelDocExtension Extension { get; }
        void ClearSelection2(bool a);
        ConfigurationManager ConfigurationManager { get; }
        void ViewZoomToSelection();
        void GraphicsRedraw2();
        bool ShowConfiguration2(string a);
        object GetConfigurationByName(string a);
        bool DeleteConfiguration2(string a);
        object GetDesignTable();
        object AddHorizontalDimension2(double a, double b, double c);
        object AddVerticalDimension2(double a, double b, double c);
        double[] MaterialPropertyValues { get; set; }
        string GetTitle();
        FeatureManager FeatureManager { get; }
        bool EditUnsuppress2();
        bool EditSuppress2();
        string GetPathName();
        bool GetSaveFlag();
        void SetPickMode();
        void ViewZoomTo2(double a, double b, int c, double d, double e, int f);
        bool SaveBMP(string a, int b, int c);
        void ViewZoomtofit2();
        SelectionMgr SelectionManager { get; }
        void InsertDeleteFace2(int a);
        void InsertOffsetSurface(double a, bool b);
        object FeatureByPositionReverse(int a);
        object GetRayIntersectionsPoints();
        double ClosestDistance(Component2 a, Component2 b, out object c, out object d);
        object ActiveView { get; }
        bool IsEditingSelf();
        SketchManager SketchManager { get; }
        void EditDelete();
        void LockAllExternalReferences();
        void UnlockAllExternalReferences();
        void EditUndo2(int a);
        object FirstFeature();
        object InsertNote(string a);
        object GetConfigurationNames();
        bool Save3(int a, ref int b, ref int c);
        bool InsertAxis2(bool a);
        object AddDimension2(double a, double b, double c);
        object InsertDatumTag2();
        object InsertGtol();
        object GetActiveConfiguration();
        void EditRebuild3();
        void ShowNamedView2(string a, int b);
        bool IsOpenedReadOnly();
        void SetReadOnlyState(bool a);
        int SelectedFeatureCount { get; }
        void InsertSketch2(bool a);
        EquationMgr GetEquationMgr();
        object Parameter(string a);
        void InsertFeatureShell(double a, bool b);
        int GetFeatureCount();
        void EditSketch();
        object GetUpdateStamp();
        object AddDiameterDimension2(double a, double b, int c);
        void InsertHatchedFace();
        object GetLayerManager();
        bool Visible { get; }
        void InsertHelix(bool a, bool b, bool c, bool d, int e, double f, double g, double h, double i, double j);
        void SketchAddConstraints(string a);
    }
    public interface ISketchSegment
    {
        int GetType();
        bool Select4(bool a, object b);
        bool ConstructionGeometry { get; set; }
        int Color { get; set; }
        int Style { get; set; }
        int Width { get; set; }
        string Layer { get; set; }
        int LayerOverride { get; set; }
    }
    /// <summary>
    /// This is a plain .NET interface without the Guid and ComImport attributes of the real interop
    /// type, so here only managed classes such as StandInApp implement it.
    /// </summary>
    public interface ISldWorks
    {
        MathUtility GetMathUtility();
        object GetDocuments();
        void RunCommand(int a, string b);
        string GetUserPreferenceStringValue(int a);
        string GetExecutablePath();
        object GetConfigurationNames(string a);
        Frame Frame();
        object ActiveDoc { get; }
        object CloseDoc(string a);
        void SetUserPreferenceToggle(int a, bool b);
        bool GetUserPreferenceToggle(int a);
        string RevisionNumber();
        object GetDocumentDependencies2(string a, bool b, bool c, bool d);
        bool ReplaceReferencedDocument(string a, string b, string c);
        object GetOpenDocumentByName(string a);
        object NewDocument(string a, int b, int c, int d);
        object LoadFile4(string a, string b, object c, ref int d);
        void DocumentVisible(bool a, int b);
        ModelDoc2 OpenDoc6(string a, int b, int c, string d, ref int e, ref int f);
        void ActivateDoc3(string a, bool b, int c, ref int d);
        object GetAddInObject(string a);
        int LoadAddIn(string a);
        int IsSame(object a, object b);
        object GetExportFileData(int a);
        bool CommandInProgress { get; set; }
        void SetAddinCallbackInfo2(int a, object b, int c);
        TaskpaneView CreateTaskpaneView3(string[] a, string b);
        TaskpaneView CreateTaskpaneView2(string a, string b);
    }
    public interface ITableAnnotation
    {
        /// <summary>
        /// The real table annotation reads and writes cells through its indexed Text property. In
        /// this stub, a two-argument indexer and a dynamic Text property take its place.
        /// </summary>
        string this[int row, int column] { get; set; }
        string Title { get; set; }
        int RowCount { get; }
        int ColumnCount { get; }
        int Type { get; }
        bool DeleteColumn(int a);
        Annotation GetAnnotation();
        bool InsertRow(int a, int b);
        void InsertColumn2(int a, int b, string c, int d);
        void MergeCells(int a, int b, int c, int d);
        dynamic Text { get; }
        string GetColumnTitle(int a);
        bool TitleVisible { get; set; }
    }
    public interface Interference
    {
        object Components { get; }
        double Volume { get; }
        object IsPossibleInterference { get; }
    }
    public interface InterferenceDetectionMgr
    {
        bool TreatCoincidenceAsInterference { get; set; }
        bool IncludeMultibodyPartInterferences { get; set; }
        object GetInterferences();
        void Done();
    }
    public interface Layer
    {
        string Name { get; }
        string Description { get; set; }
        int Color { get; set; }
        int Style { get; set; }
        int Width { get; set; }
        bool Visible { get; set; }
        bool Printable { get; set; }
    }
    public interface LayerMgr
    {
        object GetLayer(string a);
        string GetCurrentLayer();
        void SetCurrentLayer(string a);
        bool DeleteLayer(string a);
        object GetLayerList();
    }
    public interface LinearPatternFeatureData
    {
        double D1Spacing { get; }
        object D1TotalInstances { get; }
        int D2TotalInstances { get; }
        double D2Spacing { get; }
        int GetSkippedItemCount();
    }
    public interface Loop2
    {
        object GetEdges();
        bool IsOuter();
    }
    public interface MassProperty
    {
        double Volume { get; }
        double Mass { get; }
        object CenterOfMass { get; }
        object GetMomentOfInertia(int a);
        double SurfaceArea { get; }
        double Density { get; }
    }
    public interface Mate2
    {
        int GetMateEntityCount();
        MateEntity2 MateEntity(int a);
        object Type { get; }
    }
    public interface MateEntity2
    {
        Component2 ReferenceComponent { get; }
        object Reference { get; }
    }
    public interface MateFeatureData
    {
        int ErrorStatus { get; }
    }
    public interface MathPoint
    {
        object MultiplyTransform(MathTransform a);
        object ArrayData { get; }
    }
    /// <summary>
    /// ArrayData is read-only in this stub, whereas the real MathTransform also lets it be set.
    /// </summary>
    public interface MathTransform
    {
        object Inverse();
        object Multiply(MathTransform a);
        object ArrayData { get; }
    }
    public interface MathUtility
    {
        object CreateVector(double[] a);
        object CreatePoint(double[] a);
        MathTransform CreateTransform(object a);
        object CreateTransformRotateAxis(object a, object b, double c);
    }
    public interface MathVector
    {
        object ArrayData { get; }
        object MultiplyTransform(MathTransform a);
    }
    public interface Measure
    {
        bool Calculate(object a);
        double Distance { get; }
        double CenterDistance { get; }
        double NormalDistance { get; }
        double Length { get; }
        double Diameter { get; }
        double Radius { get; }
        double Perimeter { get; }
        double ArcLength { get; }
        double Area { get; }
        double Angle { get; }
    }
    public interface ModelDoc2 : IModelDoc2
    {
    }
    public interface ModelDocExtension
    {
        /// <summary>
        /// In the real interface, CustomPropertyManager is a COM indexed property keyed by
        /// configuration name. This stub offers it three ways: this indexer,
        /// get_CustomPropertyManager, and a dynamic property checked only at run time.
        /// </summary>
        CustomPropertyManager this[string configuration] { get; }
        int GetWhatsWrongCount();
        bool SetUserPreferenceToggle(int a, int b, bool c);
        int RayIntersections(Body2[] a, double[] b, double[] c, int d, int e, int f, bool g);
        MassProperty CreateMassProperty();
        Measure CreateMeasure();
        bool SelectByID2(string a, string b, double c, double d, double e, bool f, int g, object h, int i);
        void BreakAllExternalFileReferences2(bool a);
        bool DeleteSelection2(int a);
        bool SelectByRay(double a, double b, double c, double d, double e, double f, double g, int h, bool i, int j, int k);
        dynamic CustomPropertyManager { get; }
        bool SaveAs(string a, int b, int c, object d, ref int e, ref int f);
        CustomPropertyManager get_CustomPropertyManager(string a);
        bool SaveAs3(string a, int b, int c, object d, object e, ref int f, ref int g);
        object GetPersistReference3(object a);
        object GetObjectByPersistReference3(byte[] a, out int b);
        bool AlignDimensions(int a, double b);
        bool SetUserPreferenceInteger(int a, int b, int c);
        bool RunCommand(int a, string b);
        DimXpertManager get_DimXpertManager(string a, bool b);
        object GetDisplayStateSetting(int a);
        void set_Transparency(DisplayStateSetting a, int[] b);
        void set_DisplayMode(DisplayStateSetting a, int[] b);
        int GetUserPreferenceInteger(int a, int b);
        int ToolboxPartType { get; }
        SFSymbol InsertSurfaceFinishSymbol3(int a, int b, double c, double d, int e, int f, int g, string h, string i, string j, string k, string l, string m, string n);
        object GetMotionStudyManager();
        void StartRecordingUndoObject();
        object FinishRecordingUndoObject2(string a, bool b);
    }
    public interface ModelView
    {
        long GetViewHWndx64();
        MathTransform Transform { get; }
        MathTransform Orientation3 { get; set; }
        MathVector Translation3 { get; set; }
        double Scale2 { get; set; }
        void RotateAboutCenter(int a, double b);
        bool EnableGraphicsUpdate { get; set; }
        int FrameWidth { get; }
        int FrameHeight { get; }
    }
    public interface Note
    {
        string GetText();
        bool SetText(object a);
        Annotation GetAnnotation();
        string PropertyLinkedText { get; }
        object GetExtent();
        bool IsBalloon();
        void SetHeight(double a);
        void SetBalloon(int a, int b);
    }
    public interface PartDoc
    {
        object GetPartBox(bool a);
        object GetBodies2(int a, bool b);
        string GetMaterialPropertyName2(string a, out string b);
        object FeatureByName(string a);
        void SetMaterialPropertyName2(string a, string b, string c);
    }
    public interface ProfileCenterMateFeatureData
    {
        object EntitiesToMate { get; set; }
        int MateAlignment { get; set; }
        double OffsetDistance { get; set; }
        bool FlipDimension { get; set; }
        bool LockRotation { get; set; }
    }
    public interface RackPinionMateFeatureData
    {
        object this[int index] { get; set; }
        int DiameterType { get; set; }
        double DiameterVal { get; set; }
        bool Reverse { get; set; }
    }
    public interface RefAxis
    {
        object GetRefAxisParams();
    }
    public interface RefPlane
    {
        MathPoint Transform { get; }
    }
    public interface RefPlaneFeatureData
    {
        double Distance { get; }
        bool ReverseDirection { get; }
    }
    public interface RevisionTableAnnotation
    {
        int GetIdForRowNumber(int a);
        string CurrentRevision { get; }
        int AddRevision(string a);
        int GetRowNumberForId(int a);
    }
    public interface RevolveFeatureData2
    {
        bool IsBossFeature();
        double GetRevolutionAngle(bool a);
        bool ReverseDirection { get; }
        bool IsThinFeature();
        double GetWallThickness(bool a);
        int GetContoursCount();
    }
    /// <summary>
    /// This stub declares no members, while the real SFSymbol has members for its text and symbol.
    /// </summary>
    public interface SFSymbol
    {
    }
    public interface ScrewMateFeatureData
    {
        object EntitiesToMate { get; set; }
        int MateAlignment { get; set; }
        int RevolutionType { get; set; }
        double RevolutionVal { get; set; }
        bool Reverse { get; set; }
    }
    public interface SelectData
    {
        int Mark { get; set; }
        View View { get; set; }
    }
    public interface SelectionMgr
    {
        SelectData CreateSelectData();
        int GetSelectedObjectCount2(int a);
        object GetSelectedObject6(int a, int b);
        object GetSelectedObjectsComponent4(int a, int b);
        void DeSelect2(int a, int b);
        object GetSelectedObjectType3(int a, int b);
        object GetSelectionPoint2(int a, int b);
    }
    public interface Sheet
    {
        object GetProperties2();
        string GetTemplateName();
        string GetName();
        void SetProperties2(int a, int b, double c, double d, bool e, double f, double g, bool h);
        void SetName(string a);
        string CustomPropertyView { get; set; }
        RevisionTableAnnotation RevisionTable { get; }
        object InsertRevisionTable2(bool a, double b, double c, int d, string e, int f, bool g);
    }
    public interface ShellFeatureData
    {
        double Thickness { get; }
        object FacesRemovedCount { get; }
    }
    /// <summary>
    /// This stub declares no members, unlike the real SilhouetteEdge, which has members for its
    /// geometry.
    /// </summary>
    public interface SilhouetteEdge
    {
    }
    public interface SimpleFilletFeatureData2
    {
        double DefaultRadius { get; }
        object Type { get; }
        bool IsMultipleRadius { get; }
        object PropagateToTangentFaces { get; }
    }
    public interface Sketch
    {
        object GetSketchSegments();
        object GetSketchPoints2();
        MathTransform ModelToSketchTransform { get; }
        int GetSketchPointsCount2();
        object GetSketchHatches();
        int GetConstrainedStatus();
        SketchRelationManager RelationManager { get; }
    }
    public interface SketchArc
    {
        SketchPoint GetCenterPoint2();
        int IsCircle();
        double GetRadius();
        SketchPoint GetStartPoint2();
        SketchPoint GetEndPoint2();
        int GetRotationDir();
    }
    public interface SketchHatch
    {
        object GetFace();
        string Pattern { get; set; }
        double Scale2 { get; set; }
        int Color { get; set; }
    }
    public interface SketchLine
    {
        object GetStartPoint2();
        object GetEndPoint2();
    }
    public interface SketchManager
    {
        Sketch ActiveSketch { get; }
        void InsertSketch(bool a);
        SketchSegment CreateCircleByRadius(double a, double b, int c, double d);
        SketchSegment CreateLine(object a, object b, double c, object d, object e, double f);
        SketchSegment CreateArc(double a, double b, int c, double d, double e, int f, double g, double h, int i, short j);
        bool InsertExplodeLineSketch();
        bool AddToDB { get; set; }
        void Insert3DSketch(bool a);
        SketchSegment CreateCenterLine(double a, double b, int c, double d, double e, int f);
        object CreateCornerRectangle(double a, double b, int c, double d, double e, int f);
        object CreateCenterRectangle(double a, double b, int c, double d, double e, int f);
        object CreateSketchSlot(int a, int b, double c, double d, double e, int f, double g, double h, int i, double j, double k, int l, short m, bool n);
        object CreatePolygon(double a, double b, int c, double d, double e, int f, int g, bool h);
        SketchSegment CreateSpline2(double[] a, bool b);
        SketchPoint CreatePoint(double a, double b, int c);
        SketchSegment Create3PointArc(double a, double b, int c, double d, double e, int f, double g, double h, int i);
        bool SketchOffset2(double a, bool b, bool c, int d, int e, bool f);
        bool SketchUseEdge3(bool a, bool b);
        int FullyDefineSketch(bool a, bool b, int c, bool d, int e, object f, int g, object h, int i, int j);
        bool DisplayWhenAdded { get; set; }
    }
    public interface SketchPoint
    {
        bool Select4(bool a, object b);
        double Y { get; }
        double X { get; }
        double Z { get; }
        int Color { get; set; }
        int Status { get; }
        int GetRelationsCount();
        object GetRelations();
    }
    /// <summary>
    /// This stub declares no members, while the real SketchRelation reports its relation type and
    /// entities.
    /// </summary>
    public interface SketchRelation
    {
    }
    public interface SketchRelationManager
    {
        void DeleteRelation(SketchRelation a);
    }
    public interface SketchSegment : ISketchSegment
    {
    }
    public interface SketchSpline
    {
        object GetPoints2();
    }
    public interface SldWorks : ISldWorks
    {
    }
    public interface SlotMateFeatureData
    {
        object EntitiesToMate { get; set; }
        int MateAlignment { get; set; }
        int Constraint { get; set; }
        double Distance { get; set; }
        double Percent { get; set; }
        bool FlipDirection { get; set; }
    }
    public interface StructuralMemberGroup
    {
        SketchSegment[] Segments { get; set; }
        double Angle { get; set; }
        bool ApplyCornerTreatment { get; set; }
        int CornerTreatmentType { get; set; }
    }
    public interface Surface
    {
        bool IsPlane();
        bool IsCylinder();
        bool IsCone();
        object CylinderParams { get; }
        bool IsTorus();
        object TorusParams { get; }
        object PlaneParams { get; }
        bool IsSphere();
        object ConeParams { get; }
        bool IsCylindrical();
        object EvaluateAtPoint(double a, double b, double c);
        int Identity();
    }
    public interface SymmetricMateFeatureData
    {
        object SymmetryPlane { get; set; }
        object EntitiesToMate { get; set; }
        int MateAlignment { get; set; }
    }
    public interface TableAnnotation : ITableAnnotation
    {
    }
    /// <summary>
    /// The real TaskpaneView also has members such as AddControl, AddStandardButton and ShowView.
    /// This stub declares only these two.
    /// </summary>
    public interface TaskpaneView
    {
        void DisplayWindowFromHandlex64(long a);
        void DeleteView();
    }
    public interface TextFormat
    {
        double CharHeight { get; set; }
    }
    public interface VariableFilletFeatureData2
    {
        double DefaultRadius { get; }
    }
    public interface Vertex
    {
        object GetPoint();
        object GetEdges();
    }
    public interface View
    {
        bool IsAlignedFront();
        ModelDoc2 ReferencedDocument { get; }
        int Type { get; }
        string GetName2();
        MathTransform ModelToViewTransform { get; }
        bool SelectEntity(object a, bool b);
        object GetVisibleEntities2(object a, int b);
        double ScaleDecimal { get; set; }
        double[] Position { get; set; }
        string GetOrientationName();
        string GetReferencedModelName();
        string ReferencedConfiguration { get; set; }
        void AutoInsertCenterMarks2(int a, int b, bool c, bool d, bool e, double f, double g, bool h, bool i, double j);
        int UseSheetScale { get; set; }
        object GetTableAnnotations();
        object GetAnnotations();
        int GetCenterMarkCount();
        object GetNextView();
        object GetSection();
        object GetDetail();
        double Angle { get; set; }
        bool SetName2(string a);
        bool AlignWithView(int a, View b);
        void SetDisplayMode4(bool a, int b, bool c, bool d, bool e);
        Sheet Sheet { get; }
        void UpdateViewDisplayGeometry();
        int Crop();
        bool IsCropped();
        object InsertBreak3(int a, double b, double c, int d, int e, bool f);
        object GetOutline();
        object GetBaseView();
        DisplayDimension GetFirstDisplayDimension5();
        object GetCenterMarks();
        object GetSketch();
        object GetCenterLines();
        object InsertHoleTable2(bool a, double b, double c, int d, string e, string f);
        void RemoveAlignment();
        bool Hidden { get; }
        string Name { get; set; }
        double[] ScaleRatio { get; set; }
        bool ShowExploded(bool a);
        bool IsExploded();
        BomTableAnnotation InsertBomTable4(bool a, double b, double c, int d, int e, string f, string g, bool h, int i, bool j);
    }
    public interface WidthMateFeatureData
    {
        object WidthSelection { get; set; }
        object TabSelection { get; set; }
        int ConstraintType { get; set; }
        double DistanceFromEnd { get; set; }
        double PercentDistanceFromEnd { get; set; }
        bool FlipDimension { get; set; }
    }
    public interface WizardHoleFeatureData2
    {
        void AccessSelections(ModelDoc2 a, object b);
        void ChangeStandard(int a, int b, string c);
        int HoleFit { get; set; }
        int EndCondition { get; set; }
        double Depth { get; set; }
        double TapDrillDepth { get; set; }
        int ThreadEndCondition { get; set; }
        double ThreadDepth { get; set; }
        int CosmeticThreadType { get; set; }
        void ReleaseSelectionAccess();
        object FastenerSize { get; }
        double ThruHoleDiameter { get; }
        double HoleDiameter { get; }
        double Diameter { get; }
        double TapDrillDiameter { get; }
        double ThreadDiameter { get; }
        double CounterBoreDiameter { get; }
        double CounterBoreDepth { get; }
        double CounterSinkDiameter { get; }
        double CounterSinkAngle { get; }
    }
    public interface cosworks
    {
    }
    public interface sldworks
    {
    }
    public interface swcommands
    {
    }
    public interface swconst
    {
    }
    public interface swmotionstudy
    {
    }
}
