/*
 * Keeps the RPSTATEMENT record named by the bill's source number in step with other payable bills
 * of one bill type. After a save, or after a successful delete, it resets the statement's
 * FPushStatus from the summed FCONAMOUNT of its entries. For return type 4 it also adds this
 * bill's total to, or takes it from, FConReturnCash on the statement's first entry. savedAmount is
 * set at bind time and moved after each adjustment, so a resave adds only the change in total.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;

namespace NORTEDOR.K3.RI.REBATE.Business.PlugIn
{
	[Description("其他应付单客户端插件")]
	public class NORTEDOR_LS_OtherPayableEdit : AbstractBillPlugIn
	{
		private decimal savedAmount;//本单已计入结算单已返现金额的金额，再次保存只计差额

		public override void AfterBindData(EventArgs e)
		{
			base.AfterBindData(e);
			// A new bill starts from 0. An opened bill starts from its current total, so saving it
			// again unchanged adds 0.
			savedAmount = this.View.OpenParameter.Status == OperationStatus.ADDNEW ? 0 : Convert.ToDecimal(this.View.Model.GetValue("FTOTALAMOUNTFOR_H"));
		}

		///<summary>
		///数据提交后更新推送状态
		///</summary>
		public override void AfterSave(AfterSaveEventArgs e)
		{
			base.AfterSave(e);
			DynamicObject dyBillType = this.View.Model.GetValue("FBillTypeID") as DynamicObject;
			if (dyBillType != null)
			{
				string billType = dyBillType["Id"].ToString();
				// Bills of any other type leave the statement untouched.
				if (billType == "5681f124a7c59f") //打单返利
				{
					UpdatePushStatus(isDel: 0);
				}
			}
		}

		///<summary>
		///提交，审核，删除，撤销审核，反审核后事件
		///</summary>
		public override void AfterDoOperation(AfterDoOperationEventArgs e)
		{
			base.AfterDoOperation(e);
			// Only a successful delete adjusts the statement. It passes isDel 1 so the bill's
			// whole total is taken back.
			if (e.Operation.Operation == "Delete" && e.OperationResult.IsSuccess)
			{
				DynamicObject dyBillType = this.View.Model.GetValue("FBillTypeID") as DynamicObject;
				if (dyBillType != null)
				{
					string billType = dyBillType["Id"].ToString();
					if (billType == "5681f124a7c59f") //商场返利
					{
						UpdatePushStatus(isDel: 1);
					}
				}
			}
		}

		private void UpdatePushStatus(int isDel)
		{
			// The statement is found by FBILLNO, using the source bill number on row 0 of the
			// entry.
			string sourceBillNo = this.View.Model.GetValue("FSOURCEBILLNO", 0).ToString();
			string sql = "select SUM(t1.FCONAMOUNT) as FCONAMOUNT,SUM(t1.FReturnCash) as FReturnCash,SUM(t1.FReturnCashRate) as FReturnCashRate,SUM(t1.FConReturnCash) as FConReturnCash,t.FRETURNTYPE from NORTEDOR_LS_T_RPSTATEMENT t inner join NORTEDOR_LS_T_RPSTATEMENTENTRY t1 on t.FID = t1.FID where t.FBILLNO = @BillNo group by t.FRETURNTYPE";
			var statementData = DBUtils.ExecuteDynamicObject(this.Context, sql, null, null, CommandType.Text, new SqlParam("@BillNo", KDDbType.String, sourceBillNo));
			// The sums are grouped by FRETURNTYPE, and only the first returned row is used below.
			if (statementData != null && statementData.Count>0)
			{
				decimal conAmount = Convert.ToDecimal(statementData[0]["FCONAMOUNT"]);
				// A summed confirmed amount of 0 marks the statement C; any other value marks it
				// N. The status is rewritten on every call, whether saving or deleting.
				if (conAmount == 0)
				{
					sql = "update NORTEDOR_LS_T_RPSTATEMENT set FPushStatus = 'C' where FBILLNO = @BillNo";
					DBUtils.Execute(this.Context, sql, new SqlParam("@BillNo", KDDbType.String, sourceBillNo));
				}
				else
				{
					sql = "update NORTEDOR_LS_T_RPSTATEMENT set FPushStatus = 'N' where FBILLNO = @BillNo";
					DBUtils.Execute(this.Context, sql, new SqlParam("@BillNo", KDDbType.String, sourceBillNo));
				}

				string ReturnType = statementData[0]["FRETURNTYPE"].ToString();
				if (ReturnType == "4")
				{ 
					//1、返现返利、2已拆分返利、3已核销返利=1、按返利额比例返现
					decimal returnCash = Convert.ToDecimal(statementData[0]["FReturnCash"]);
					decimal returnCashRate = Convert.ToDecimal(statementData[0]["FReturnCashRate"]);
					decimal conReturnCash = Convert.ToDecimal(statementData[0]["FConReturnCash"]);
					// The entry is adjusted only when FConReturnCash differs from FReturnCash or
					// from conAmount × summed rate / 100. For example, conAmount 1000, rate 5, and
					// both return cash values at 50 match on both tests, so nothing changes.
					if (conReturnCash != returnCash || (conAmount * returnCashRate / 100) != conReturnCash)
					{
						string updateSql;
						decimal amt = Convert.ToDecimal(this.View.Model.GetValue("FTOTALAMOUNTFOR_H"));
						if (isDel == 1)
						{
							// Both forms of the update touch only the entry with the lowest FSEQ
							// on the statement.
							updateSql = "update NORTEDOR_LS_T_RPSTATEMENTENTRY set FConReturnCash = FConReturnCash- @Amount where FEntryID in (select top 1 t1.FEntryID from NORTEDOR_LS_T_RPSTATEMENTENTRY t1 inner join NORTEDOR_LS_T_RPSTATEMENT t on t.FID = t1.FID where t.FBILLNO=@BillNo order by t1.FSEQ)";

						}
						else
						{
							updateSql = "update NORTEDOR_LS_T_RPSTATEMENTENTRY set FConReturnCash = FConReturnCash + @Amount where FEntryID in (select top 1 t1.FEntryID from NORTEDOR_LS_T_RPSTATEMENTENTRY t1 inner join NORTEDOR_LS_T_RPSTATEMENT t on t.FID = t1.FID where t.FBILLNO=@BillNo order by t1.FSEQ)";
						}
						// Delete subtracts the full total. Save adds amt − savedAmount: a bill
						// saved first at 300 and then at 500 adds 300, then 200.
						SqlParam param = new SqlParam("@Amount", KDDbType.Decimal, isDel == 1 ? amt : amt - savedAmount);
						List<SqlParam> paramList = new List<SqlParam> { param, new SqlParam("@BillNo", KDDbType.String, sourceBillNo) };
						DBUtils.Execute(this.Context, updateSql, paramList);
						// Moves the baseline to the amount just applied, so the next save counts
						// only later changes.
						savedAmount = amt;
					}
				}
			}
		}
	}
}
