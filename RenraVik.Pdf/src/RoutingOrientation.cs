namespace RenraVik.Pdf;

/// <summary>Any also accepts the rule's sides swapped; Portrait and Landscape are strict.</summary>
public enum RoutingOrientation { Any, Portrait, Landscape }
