/*
 * Positional record pairing preview image bytes with an integer SavedYear.
 */
namespace Talnozo.Core;

public sealed record StoredFamilyInfo(byte[] Preview, int SavedYear);
