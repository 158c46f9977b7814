/*
 * Plain data carriers for cloud saves and published maps, with no logic; non-nullable strings
 * default to empty and lists to empty lists, so a freshly built object holds no null there.
 */
namespace Selmeza.Contracts;
public sealed class CloudSave { public long Revision{get;set;} public bool Force{get;set;} public int SchemaVersion{get;set;} public int RulesVersion{get;set;} public string MapName{get;set;}="";public int Round{get;set;} public long PlayedAt{get;set;} public string Data{get;set;}="";}
/// <summary>
/// MapId and ChartId are optional, while the accepted terms version is a plain int that is zero
/// when not set.
/// </summary>
public sealed class PublishMapRequest { public string Text{get;set;}="";public string? MapId{get;set;} public string? ChartId{get;set;} public int AcceptedTermsVersion{get;set;} }
public sealed class MapSummary
{
    /// <summary>
    /// AuthorName starts as Commander rather than empty, and YourRating is nullable so an absent
    /// rating differs from a zero.
    /// </summary>
    public string Id{get;set;}="";public string Code{get;set;}="";public string ContentHash{get;set;}="";public int Version{get;set;}public string Name{get;set;}="";public string Intro{get;set;}="";public string AuthorId{get;set;}="";public string AuthorName{get;set;}="Commander";public int FactionCount{get;set;}public int Width{get;set;}public int Height{get;set;}public int RulesVersion{get;set;}public long PublishedAt{get;set;}public long CreatedAt{get;set;}public bool Unpublished{get;set;}public int Downloads{get;set;}public int RatingCount{get;set;}public double RatingAverage{get;set;}public double RatingScore{get;set;}public int? YourRating{get;set;}public bool CanRate{get;set;}public string? ChartId{get;set;}
}
public sealed class MapDocument {public string ContentHash{get;set;}="";public int Version{get;set;}public MapSummary Map{get;set;}=new();public string Text{get;set;}="";}
public sealed class MapRatingRequest { public int Rating{get;set;} }
public sealed class MyMapsResponse { public List<MapSummary> Maps { get; set; } = []; public int TermsVersion { get; set; } public int CurrentTermsVersion { get; set; } }
