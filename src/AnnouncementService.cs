/*
 * Fetches a list of announcements over HTTP and turns the JSON reply into at most ten Announcement
 * objects that have titles. LoadAsync sends an uncached GET through one shared client, throws on a
 * non-success status, then passes the body text to Parse, which checks the reply's envelope and
 * filters its entries.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Threading.Tasks;
using System.Net.Http; using System.Net.Http.Headers; using System.Text.Json; using System.Text.Json.Serialization; namespace BrimeVo.Services;
public sealed class Announcement{[JsonPropertyName("title")]public string?Title{get;set;} [JsonPropertyName("body")]public string?Body{get;set;} [JsonPropertyName("created_at")]public string?CreatedAt{get;set;}}
public sealed class AnnouncementResponse{[JsonPropertyName("status")]public string?Status{get;set;} [JsonPropertyName("announcements")]public List<Announcement>?Announcements{get;set;}}
/// <summary>
/// One client serves every call; a body larger than 512 KB makes reading the content fail, and a
/// call that runs past eight seconds is cancelled.
/// </summary>
public static class AnnouncementService{private static readonly HttpClient Client=new(){Timeout=TimeSpan.FromSeconds(8),MaxResponseContentBufferSize=512*1024};
public static async Task<List<Announcement>> LoadAsync(){using var request=new HttpRequestMessage(HttpMethod.Get,"https://api.gamelauncher.example/api/news.php");request.Headers.CacheControl=new CacheControlHeaderValue{NoCache=true};using HttpResponseMessage response=await Client.SendAsync(request).ConfigureAwait(false);response.EnsureSuccessStatusCode();return Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));}
/// <summary>
/// Throws InvalidDataException when the JSON is the literal null, when status is not exactly "ok",
/// or when the list is missing; malformed JSON throws from Deserialize instead. Null entries and
/// blank titles are dropped before the first ten are kept in reply order, so twelve entries with
/// one blank title yield the first ten of the other eleven.
/// </summary>
internal static List<Announcement> Parse(string json){var parsed=JsonSerializer.Deserialize<AnnouncementResponse>(json)??throw new InvalidDataException("Duyuru yanıtı geçersiz.");if(parsed.Status!="ok"||parsed.Announcements==null)throw new InvalidDataException("Duyuru yanıtı geçersiz.");return parsed.Announcements.Where(x=>x!=null && !string.IsNullOrWhiteSpace(x.Title)).Take(10).ToList();}}
