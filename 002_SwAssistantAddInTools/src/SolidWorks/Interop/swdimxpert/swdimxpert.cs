/*
 * Declares two SolidWorks DimXpert enumerations as embedded COM interop types. The Guid and
 * TypeIdentifier attributes let the runtime treat each one as equivalent to the same-named type in
 * the interop assembly, so only the numeric values must match across that boundary.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SolidWorks.Interop.swdimxpert
{
  [Guid("682BC8A4-6401-4CAB-8832-1261227244F1")]
  [TypeIdentifier("582D0D5B-FF58-42CD-8968-A8A001A52454", "SolidWorks.Interop.swdimxpert.swDimXpertAnnotationType_e")]
  public enum swDimXpertAnnotationType_e
  {
    swDimXpertAnnotationType_unknown,
    /// <summary>
    /// The value jumps to 101, so the dimension tolerances run from 101 to 114
    /// (PatternAngleBetween), and only the unknown member is 0.
    /// </summary>
    swDimXpertDimTol_DistanceBetween = 101,
    swDimXpertDimTol_CounterBore,
    swDimXpertDimTol_Depth,
    swDimXpertDimTol_CounterSinkDiameter,
    swDimXpertDimTol_ChamferDimension,
    swDimXpertDimTol_AngleBetween,
    swDimXpertDimTol_CounterSinkAngle,
    swDimXpertDimTol_ConeAngle,
    swDimXpertDimTol_Diameter,
    swDimXpertDimTol_Length,
    swDimXpertDimTol_Radius,
    swDimXpertDimTol_Width,
    swDimXpertDimTol_CompositeDistanceBetween,
    swDimXpertDimTol_PatternAngleBetween,
    /// <summary>
    /// Datum stands alone at 150, between the 1xx dimension tolerances and the 2xx geometric
    /// tolerances.
    /// </summary>
    swDimXpertDatum = 150,
    swDimXpertGeoTol_Position = 201,
    swDimXpertGeoTol_CompositePosition,
    swDimXpertGeoTol_Symmetry,
    swDimXpertGeoTol_Concentricity,
    swDimXpertGeoTol_LineProfile,
    swDimXpertGeoTol_CompositeLineProfile,
    swDimXpertGeoTol_SurfaceProfile,
    swDimXpertGeoTol_CompositeSurfaceProfile,
    /// <summary>
    /// The explicit 210 leaves 209 unassigned, because the members above end at
    /// CompositeSurfaceProfile 208. The members below count on from 211 to Tangency at 219.
    /// </summary>
    swDimXpertGeoTol_Angularity = 210,
    swDimXpertGeoTol_Parallelism,
    swDimXpertGeoTol_Perpendicularity,
    swDimXpertGeoTol_TotalRunout,
    swDimXpertGeoTol_CircularRunout,
    swDimXpertGeoTol_Flatness,
    swDimXpertGeoTol_Circularity,
    swDimXpertGeoTol_Cylindricity,
    swDimXpertGeoTol_Straightness,
    swDimXpertGeoTol_Tangency
  }

  [Guid("682BC8A4-6401-4CAB-8832-1261227244FE")]
  [TypeIdentifier("582D0D5B-FF58-42CD-8968-A8A001A52454", "SolidWorks.Interop.swdimxpert.swDimXpertDistanceFosUsage_e")]
  public enum swDimXpertDistanceFosUsage_e
  {
    /// <summary>
    /// Implicit numbering gives unknown 0 through MinimumSide 3.
    /// </summary>
    swDimXpertDistanceFosUsage_unknown,
    swDimXpertDistanceFosUsage_Center,
    swDimXpertDistanceFosUsage_MaximumSide,
    swDimXpertDistanceFosUsage_MinimumSide
  }
}
