/*
 * After the bill data is bound, reruns the field-update rules for FBaseActualQty on row 0. It then
 * computes FActualTargetRate as a percentage of target reached, using quantities first and amounts
 * second, and writes it back.
 */
using System;
using System.ComponentModel;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;

namespace NORTEDOR.K3.RI.REBATE.Business.PlugIn
{
	[Description("采购数据准备表单插件")]
	public class NORTEDOR_LS_DataReadyEdit : AbstractBillPlugIn
	{
		public override void PreOpenForm(PreOpenFormEventArgs e)
		{
			base.PreOpenForm(e);
			//检查是否购买零售功能
			NORTEDOR.K3.RI.STORE.ServiceHelper.RetailServiceHelper.CheckRetailFeature(e.Context, STORE.Contract.RetailFeatureType.Purchase);
		}

		public override void AfterBindData(EventArgs e)
		{
			base.AfterBindData(e);
			// Runs before the values are read below, so the rate uses whatever the update rules
			// produce for FBaseActualQty.
			this.View.InvokeFieldUpdateService("FBaseActualQty", 0);
			decimal actualTargetRate = 0;
			decimal basePurchaseQty = Convert.ToDecimal(this.View.Model.GetValue("FBasePurchaseQty"));
			decimal purchaseAmount = Convert.ToDecimal(this.View.Model.GetValue("FPurchaseAmount"));
			decimal baseTargetQty = Convert.ToDecimal(this.View.Model.GetValue("FBaseTargetQty"));
			decimal targetAmount = Convert.ToDecimal(this.View.Model.GetValue("FTargetAmount"));
			decimal baseActualQty = Convert.ToDecimal(this.View.Model.GetValue("FBaseActualQty"));
			decimal actualAmount = Convert.ToDecimal(this.View.Model.GetValue("FActualAmount"));
			// Quantities win when both are positive: target 200 and actual 150 give 75. Amounts
			// are used only otherwise. If neither pair is fully positive the rate stays 0, so a
			// zero divisor is never reached.
			if (baseTargetQty > 0 && baseActualQty > 0)
			{
				actualTargetRate = (baseActualQty / baseTargetQty * 100);
			}
			else if (targetAmount > 0 && actualAmount > 0)
			{
				actualTargetRate = (actualAmount / targetAmount * 100);
			}
			this.View.Model.SetValue("FActualTargetRate",actualTargetRate);
		}


	}
}
