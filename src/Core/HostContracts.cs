/*
 * Declares the asynchronous contracts a host implements so callers can inspect and place families,
 * read, edit, save and paint materials, switch language, and follow whether a placement is in
 * progress. The admitted-family contract repeats type preparation and placement with a
 * FeatureOperationPermit argument.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Talnozo.Licensing;

namespace Talnozo.Core;

public interface IAdmittedFamilyHost
{
    /// <summary>
    /// Same operations as IFamilyTypeHost and IRevitHost.Place, but each call takes a permit.
    /// </summary>
    Task<Inspection> PrepareTypes(Family family, FeatureOperationPermit permit);
    Task<Placement> Place(Family family, string type, FeatureOperationPermit permit);
}

public interface IFamilyTypeHost
{
    Task<Inspection> PrepareTypes(Family family);
}

public interface ILocalizedHost
{
    string Language { get; set; }
}

public interface IMaterialContext
{
    string MaterialContextKey { get; }
}

public interface IMaterialEditingHost
{
    Task<NativeMaterialResult> OpenSelectedMaterial(string key);
    Task<MaterialEditState> ReadMaterial(string key);
    Task<MaterialEditState> SaveMaterial(MaterialEditRequest request);
}

public interface IMaterialHost
{
    Task<MaterialSnapshot> ReadMaterials();
    Task OpenMaterialEditor();
}

public interface IMaterialPaintHost
{
    /// <summary>
    /// The remove flag chooses between applying and removing the material on faces.
    /// </summary>
    Task<int> PaintFaces(string materialKey, bool remove);
}

public interface IPlacementUiHost
{
    bool IsPlacing { get; }
    /// <summary>
    /// Raised for changes in placement state, which IsPlacing reports.
    /// </summary>
    event Action PlacementChanged;
}

public interface IRevitHost
{
    int Year { get; }
    nint WindowHandle { get; }
    /// <summary>
    /// The preview flag and cancellation token let callers request a preview inspection and abandon
    /// it.
    /// </summary>
    Task<Inspection> Inspect(Family family, bool preview, CancellationToken token);
    Task<Placement> Place(Family family, string type);
}
