using ChimeSH.Model.Common;
using Nancy;

namespace ChimeSH.Model.Admin
{
    /// <summary>Base of the admin pages' models: the page and the signed-in user.</summary>
    public abstract class AdminPageModel : ModelBase
    {
        /// <summary>
        /// Leaves Page at its default, Status, and passes no context to the base.
        /// </summary>
        protected AdminPageModel()
        {
        }

        protected AdminPageModel(AdminPages page, NancyContext context)
            : base(context)
        {
            Page = page;
        }

        public AdminPages Page { get; }
    }
}
