/*
 * Holds the filter form for the admin log list. Paging comes from BaseSearchModel, and each
 * dropdown filter pairs a selected id with a list of the choices the form offers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Models
{
    public record LogSearchModel : BaseSearchModel
    {
        /// <summary>
        /// Creates all three choice lists empty, so they are never null after construction and
        /// items can be added without a null check.
        /// </summary>
        public LogSearchModel()
        {
            AvailableAccounts = new List<SelectListItem>();
            AvailableLogTypes = new List<SelectListItem>();
            AvailableLogLevels = new List<SelectListItem>();
        }

        /// <summary>
        /// Nullable, so the date can be left blank; the UIHint picks the DateNullable editor
        /// template for it.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Log.Search.CreatedFrom")]
        [UIHint("DateNullable")]
        public DateTime? CreatedFrom { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Log.Search.CreatedTo")]
        [UIHint("DateNullable")]
        public DateTime? CreatedTo { get; set; }

        /// <summary>
        /// Receives the value of the chosen AvailableAccounts item; as a plain int it stays 0 when
        /// nothing is bound.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Log.Search.Account")]
        public int AccountId { get; set; }
        public IList<SelectListItem> AvailableAccounts { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Log.Search.LogType")]
        public int LogTypeId { get; set; }
        public IList<SelectListItem> AvailableLogTypes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Log.Search.LogLevel")]
        public int LogLevelId { get; set; }
        public IList<SelectListItem> AvailableLogLevels { get; set; }

        /// <summary>
        /// Nullable, unlike the dropdown ids, so an empty box binds as null rather than 0;
        /// Int32Nullable names the editor template.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Log.Search.OrderId")]
        [UIHint("Int32Nullable")]
        public int? OrderId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Log.Search.ProductId")]
        [UIHint("Int32Nullable")]
        public int? ProductId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.ManoMano.Log.Search.SearchText")]
        public string SearchText { get; set; }
    }
}
