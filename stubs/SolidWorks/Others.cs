// Stand-in for SOLIDWORKS' interop assemblies: declarations written from the add-in's and connector's calls.
using SolidWorks.Interop.cosworks;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swdimxpert;
using SolidWorks.Interop.swmotionstudy;

namespace SolidWorks.Interop.cosworks
{
    /// <summary>
    /// These interfaces declare only the members listed, a small part of the real Simulation
    /// interop. Their parameters are named a, b, c and so on, so calls using the real parameter
    /// names as named arguments won't compile here.
    /// </summary>
    public interface CWForce
    {
        void ForceBeginEdit();
        int Unit { get; set; }
        double NormalForceOrTorqueValue { get; set; }
        void ForceEndEdit();
    }
    public interface CWLoadsAndRestraintsManager
    {
        object AddRestraint(int a, object[] b, object c, out int d);
        CWPressure AddPressure(int a, object[] b, object c, out int d);
        CWForce AddForce2(int a, int b, object[] c, object d, out int e);
    }
    public interface CWMaterial
    {
        double GetPropertyByName2(int a, string b, out bool c);
        object MaterialName { get; }
    }
    public interface CWMesh
    {
        int Quality { get; set; }
        void GetDefaultElementSizeAndTolerance(int a, out double b, out double c);
        object NodeCount { get; }
        object ElementCount { get; }
    }
    public interface CWModelDoc
    {
        CWStudyManager StudyManager { get; }
    }
    public interface CWPressure
    {
        void PressureBeginEdit();
        int Unit { get; set; }
        double Value { get; set; }
        int ReverseDirection { get; set; }
        void PressureEndEdit();
    }
    public interface CWResults
    {
        object GetMinMaxStress(int a, int b, int c, object d, int e, out int f);
        object GetMinMaxDisplacement(int a, int b, object c, int d, out int e);
    }
    public interface CWSolidBody
    {
        int SetLibraryMaterial(string a, string b);
        CWMaterial GetSolidBodyMaterial();
    }
    public interface CWSolidComponent
    {
        CWSolidBody GetSolidBodyAt(int a, out int b);
    }
    public interface CWSolidManager
    {
        CWSolidComponent GetComponentAt(int a, out int b);
    }
    public interface CWStudy
    {
        CWSolidManager SolidManager { get; }
        CWLoadsAndRestraintsManager LoadsAndRestraintsManager { get; }
        CWMesh Mesh { get; }
        int CreateMesh(int a, double b, double c);
        int RunAnalysis();
        CWResults Results { get; }
        string Name { get; }
    }
    public interface CWStudyManager
    {
        int StudyCount { get; }
        /// <summary>
        /// Returns a SOLIDWORKS View here, whereas the real study manager returns the CWStudy at
        /// that index.
        /// </summary>
        View GetStudy(int a);
        void DeleteStudy(string a);
        CWStudy CreateNewStudy3(string a, int b, int c, out int d);
    }
    public interface CosmosWorks
    {
        CWModelDoc ActiveDoc { get; }
    }
    public interface CwAddincallback
    {
        CosmosWorks CosmosWorks { get; }
    }
}

namespace SolidWorks.Interop.swcommands
{
    /// <summary>
    /// Empty here, while the real enumeration lists the SOLIDWORKS command ids, so any member used
    /// from it fails to compile against this file.
    /// </summary>
    public enum swCommands_e
    {
    }
}

namespace SolidWorks.Interop.swdimxpert
{
    /// <summary>
    /// As with the Simulation interfaces above, only the members the callers use are declared; the
    /// real DimXpert interop has many more.
    /// </summary>
    public interface DimXpertAnnotation
    {
        string Name { get; }
        object Type { get; }
        object IsSuppressed();
    }
    public interface DimXpertAutoDimSchemeOption
    {
        int PartType { get; set; }
        int PatternType { get; set; }
        int ToleranceType { get; set; }
        bool ScopeAllFeature { get; set; }
        int FeatureFilters { get; set; }
    }
    public interface DimXpertDatum
    {
        string Identifier { get; }
    }
    public interface DimXpertDimensionTolerance
    {
        object GetNominalValue();
        object DimensionType { get; }
        bool GetPlusAndMinusTolerance(ref double a, ref double b);
    }
    public interface DimXpertFeature
    {
        object GetFaces();
        string Name { get; }
        object Type { get; }
        object IsSuppressed();
        object GetAppliedAnnotations();
    }
    public interface DimXpertManager
    {
        object DimXpertPart { get; }
    }
    public interface DimXpertPart
    {
        int GetAnnotationCount();
        object GetFeatures();
        object GetFeatureCount();
        void DeleteAllTolerances();
        DimXpertAutoDimSchemeOption GetAutoDimSchemeOption();
        bool AutoDimensionScheme(DimXpertAutoDimSchemeOption a);
    }
    public interface DimXpertPositionTolerance
    {
        object Modifier { get; }
        object ZoneType { get; }
    }
    public interface DimXpertTolerance
    {
        object Tolerance { get; }
        object GetPrimaryDatums();
        object GetSecondaryDatums();
        object GetTertiaryDatums();
        object GetPrimaryDatumModifiers();
        object GetSecondaryDatumModifiers();
        object GetTertiaryDatumModifiers();
    }
    public enum swDimXpertPartType_e
    {
        swDimXpertPartType_TurnedPart,
        swDimXpertPartType_PrismaticPart,
    }
    public enum swDimXpertPatternType_e
    {
        swDimXpertPatternType_Polar,
        swDimXpertPatternType_Linear,
    }
    public enum swDimXpertToleranceType_e
    {
        swDimXpertToleranceType_Geometric,
        swDimXpertToleranceType_Size,
    }
}

namespace SolidWorks.Interop.swmotionstudy
{
    /// <summary>
    /// Only the listed members exist here; the real motion study interop declares more.
    /// </summary>
    public interface MotionStudy
    {
        string Name { get; set; }
        int StudyType { get; set; }
        bool IsActive { get; }
        void Activate();
        double GetDuration();
        bool CreateByRotateModel(bool a, int b, int c, int d, double e, double f);
        bool CreateByExplode(bool a, double b, double c);
        bool CreateByCollapse(bool a, double b, double c);
        void SetTime(double a);
        void SetDuration(double a);
        void Stop();
        bool SaveToAVI(string a, MotionStudyAVIParameter b);
    }
    public interface MotionStudyAVIParameter
    {
        double FramePerSecond { get; set; }
        bool SaveEntireAnimation { get; set; }
        int OutputType { get; set; }
        int RendererType { get; set; }
        int ImageSize { get; set; }
        bool PreserveRatio { get; set; }
        int ScreenWidth { get; set; }
        int ScreenHeight { get; set; }
    }
    public interface MotionStudyManager
    {
        object GetMotionStudyNames();
        MotionStudy GetMotionStudy(string a);
        MotionStudy CreateMotionStudy();
        bool DeleteMotionStudy(string a);
        MotionStudyAVIParameter CreateAVIParameter();
    }
    public enum swMotionStudyType_e
    {
        swMotionStudyTypeAssembly,
        swMotionStudyTypePhysicalSimulation,
    }
}
