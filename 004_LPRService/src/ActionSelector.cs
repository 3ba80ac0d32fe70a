using System.Web.Http.Controllers;

namespace LPRService
{
    /// <summary>Selects controller actions by route and HTTP method (Web API's own selection).</summary>
    public class ActionSelector : ApiControllerActionSelector
    {
    }
}
