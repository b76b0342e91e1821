/*
 * Resets the source statement's FPushStatus from the summed FCONQTY of its entries when a purchase
 * order of one bill type is saved or deleted. Both paths do nothing unless
 * ReflectUtil.GetSysparamValue returns true for the current context.
 */
using System;
using System.ComponentModel;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;

namespace NORTEDOR.K3.RI.REBATE.Business.PlugIn
{
	[Description("采购订单客户端插件")]
	public class NORTEDOR_LS_POOrderEdit : AbstractBillPlugIn
	{

		///<summary>
		///数据提交后更新推送状态
		///</summary>
		public override void AfterSave(AfterSaveEventArgs e)
		{
			base.AfterSave(e);
			// With the parameter off, the order saves normally and no statement is touched.
			if (!NORTEDOR.K3.RI.Core.Utils.ReflectUtil.GetSysparamValue(this.Context))
			{
				return;
			}
			DynamicObject dyBillType = this.View.Model.GetValue("FBillTypeID") as DynamicObject;
			if (dyBillType != null)
			{
				string billType = dyBillType["Id"].ToString();
				if (billType == "567b9822e2ede3") //商场返利
				{
					UpdatePushStatus();
				}
			}
		}

		private void UpdatePushStatus()
		{
			// Reads the source bill number from the header field, with no row index.
			string sourceBillNo = this.View.Model.GetValue("FSourceBillNo").ToString();
			string sql = "select SUM(t1.FCONQTY) from NORTEDOR_LS_T_RPSTATEMENT t inner join NORTEDOR_LS_T_RPSTATEMENTENTRY t1 on t.FID = t1.FID where t.FBILLNO = @BillNo";
			var conQty = DBUtils.ExecuteScalar<decimal>(this.Context, sql, 0, new SqlParam("@BillNo", KDDbType.String, sourceBillNo));
			// A total confirmed quantity of 0 marks the statement C; any other total marks it N.
			// Only the status changes; no quantity is adjusted here.
			if (conQty == 0)
			{
				sql = "update NORTEDOR_LS_T_RPSTATEMENT set FPushStatus = 'C' where FBILLNO = @BillNo";
				DBUtils.Execute(this.Context, sql, new SqlParam("@BillNo", KDDbType.String, sourceBillNo));
			}
			else
			{
				sql = "update NORTEDOR_LS_T_RPSTATEMENT set FPushStatus = 'N' where FBILLNO = @BillNo";
				DBUtils.Execute(this.Context, sql, new SqlParam("@BillNo", KDDbType.String, sourceBillNo));
			}
		}

		///<summary>
		///提交，审核，删除，撤销审核，反审核后事件
		///</summary>
		public override void AfterDoOperation(AfterDoOperationEventArgs e)
		{
			base.AfterDoOperation(e);
			if (!NORTEDOR.K3.RI.Core.Utils.ReflectUtil.GetSysparamValue(this.Context))
			{
				return;
			}
			// Delete runs the same status refresh as save. Because it only rewrites the status
			// from current totals, running it again gives the same result.
			if (e.Operation.Operation == "Delete")
			{
				DynamicObject dyBillType = this.View.Model.GetValue("FBillTypeID") as DynamicObject;
				if (dyBillType != null)
				{
					string billType = dyBillType["Id"].ToString();
					if (billType == "567b9822e2ede3") //商场返利
					{
						UpdatePushStatus();
					}
				}
			}
		}
	}
}
