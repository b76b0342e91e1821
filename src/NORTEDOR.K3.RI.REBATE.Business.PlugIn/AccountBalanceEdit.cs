/*
 * Fills in the bill's currency with the default currency of its organization. This happens when a
 * new bill is created and again each time FOrgId changes. Before the form opens, it also runs the
 * retail feature check for the Purchase feature type.
 */
using System;
using System.ComponentModel;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.ServiceHelper;

namespace NORTEDOR.K3.RI.REBATE.Business.PlugIn
{
	[Description("供应商返利余额插件")]
	public class AccountBalanceEdit : AbstractBillPlugIn
	{
		public override void PreOpenForm(PreOpenFormEventArgs e)
		{
			base.PreOpenForm(e);
			//检查是否购买零售功能
			NORTEDOR.K3.RI.STORE.ServiceHelper.RetailServiceHelper.CheckRetailFeature(e.Context, STORE.Contract.RetailFeatureType.Purchase);
		}


		private void AdjustAccountBalance()
		{
			DynamicObject Model = this.View.Model.DataObject;
			if (Model == null) return;
			long FID = Convert.ToInt64(Model["Id"]);
		}


		public override void AfterCreateNewData(EventArgs e)
		{
			base.AfterCreateNewData(e);
			// If the new bill already has an organization, it gets that organization's currency
			// right away. If not, the call leaves the currency empty.
			SetDefaultCurrency();
		}

		public override void AfterDoOperation(AfterDoOperationEventArgs e)
		{
		}

		public override void BarItemClick(BarItemClickEventArgs e)
		{
			base.BarItemClick(e);
		}

		public override void DataChanged(DataChangedEventArgs e)
		{
			base.DataChanged(e);
			switch (e.Field.Key)
			{
				// A change of organization overwrites any currency already chosen with the new
				// organization's default.
				case "FOrgId":
					SetDefaultCurrency();
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Does nothing while FOrgId is empty. Otherwise it writes the looked-up currency id into
		/// row 0 of FCurrencyID and refreshes the view so the new value shows.
		/// </summary>
		private void SetDefaultCurrency()
		{
			DynamicObject org = (DynamicObject)this.View.Model.GetValue("FOrgId");
			if (org != null)
			{
				long defaultCurrencyId = CommonServiceHelper.GetDefaultCurrencyByBizOrgID(this.Context, Convert.ToInt64(org["Id"]));
				this.View.Model.SetItemValueByID("FCurrencyID", defaultCurrencyId, 0);
				this.View.UpdateView();
			}
		}
	}
}
