/*
 * Base Razor page providing a login check that logs page visits and a lookup for translated words.
 * LoginCheck records the visit for an authenticated session and returns. Otherwise it tries to log
 * in from the "ss-id" and "ss-pid" cookies, records the visit, and lets the base page redirect if
 * the user is still unauthenticated. Word resolves a language and fetches non-English text from an
 * external translations API.
 */
using Norvitro.DataPlatform.API.Services;
using Norvitro.DataPlatform.API.Types;
using ServiceStack;
using ServiceStack.Caching;
using ServiceStack.OrmLite;
using ServiceStack.Razor;

namespace Norvitro.DataPlatform.API.Razor
{
  public abstract class TorrozaViewPage : ViewPage
  {
    public void LoginCheck(string redirectUrl = null)
    {
      try
      {

        var session = this.SessionAs<TorrozaAuthSession>();
        if (session != null && session.IsAuthenticated)
        {
          Db.CreateTableIfNotExists<TorrozaAuthPageTrack>();
          var track = TorrozaAuthPageTrack.FromSession(session, base.Request.PathInfo);
          Db.Insert(track);
          return;
        }

        // A cookie login is attempted only when both cookies are present and non-empty.
        var id = Request.Cookies.ContainsKey("ss-id") ? Request.Cookies["ss-id"].Value : "";
        var pid = Request.Cookies.ContainsKey("ss-pid") ? Request.Cookies["ss-pid"].Value : "";
        if (id != "" && pid != "")
        {
          var sessionService = ResolveService<SessionServices>();
          session = sessionService.LogMeIn(pid, id);

        }
        
        Db.CreateTableIfNotExists<TorrozaAuthPageTrack>();
        var pageTrack = TorrozaAuthPageTrack.FromSession(session, base.Request.PathInfo);
        Db.Insert(pageTrack);

        base.RedirectIfNotAuthenticated(redirectUrl);
      }
      catch (StopExecutionException) { }
    }

    const string LANGUAGE_CODE_EN = "en";
    const string LANGUAGE_COOKIE = "display_lang";
    string getWordUrl = null;

    protected string Word(string code, string lang = "", string def = "")
    {
      // Built once per page instance from the cached "api:external" base address.
      if (getWordUrl == null)
        getWordUrl = Cache.Get<string>("api:external") + "/api/translations/{0}/{1}";

      // The language is taken from the argument first, then from the request item or cookie. If
      // neither has one, "en" is used and saved as a session cookie.
      if (!lang.HasValue())
      {
        lang = Request.GetItemOrCookie(LANGUAGE_COOKIE);
        if (!lang.HasValue())
        {
          lang = LANGUAGE_CODE_EN;
          Response.SetSessionCookie(LANGUAGE_COOKIE, lang);
        }
      }

      string word = null;
      // Only non-English words are fetched. Word("title", "de", "Title") requests
      // translations/title/de and returns "Title" if the reply is empty, while English always
      // returns def.
      if (!word.HasValue() && lang != LANGUAGE_CODE_EN)
        word = HttpUtils.GetStringFromUrl(getWordUrl.Fmt(code, lang));

      return word.HasValue() ? word.ToStringNotnull() : def;
    }
  }
}
