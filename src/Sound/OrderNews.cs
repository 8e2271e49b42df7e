namespace CyraVan.BetFair.Api;

/// <summary>What happened to an order; each has its sound. The names are settings keys.</summary>
public enum OrderNews { Placed, PartlyMatched, FullyMatched, Cancelled, Rejected }
