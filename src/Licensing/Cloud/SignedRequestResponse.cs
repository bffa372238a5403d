namespace Talnozo.Licensing.Cloud;
/// <summary>
/// The "request" object of a gateway health reply; nothing reads its contents yet.
/// </summary>
public sealed record SignedRequestResponse;
