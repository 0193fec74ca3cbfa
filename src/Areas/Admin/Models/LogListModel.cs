/*
 * Carries one page of LogModel rows for the admin log grid.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Models
{
    public record LogListModel : BasePagedListModel<LogModel>
    {
    }
}
