/*
 * For one bill type of payment bill, keeps the RPSTATEMENT record named by FSRCBILLNO in step.
 * This applies only while ReflectUtil.GetSysparamValue returns true. A save, or a successful
 * delete, resets the statement's FPushStatus from its summed FCONAMOUNT. For return type 4 it also
 * moves this bill's payment total into or out of FConPressAmount on the statement's first entry.
 * savedAmount is set when data is bound and refreshed after each adjustment, so a resave adds only
 * the difference in total.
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
	[Description("付款单客户端插件")]
	public class NORTEDOR_LS_PayBillEdit : AbstractBillPlugIn
	{
		private decimal savedAmount;//本单已计入结算单已压差金额的金额，再次保存只计差额

		///<summary>
		///数据提交后更新推送状态
		///</summary>
		public override void AfterSave(AfterSaveEventArgs e)
		{
			base.AfterSave(e);
			// With the parameter off, saving never touches the statement.
			if (!NORTEDOR.K3.RI.Core.Utils.ReflectUtil.GetSysparamValue(this.Context))
			{
				return;
			}
			DynamicObject dyBillType = this.View.Model.GetValue("FBillTypeID") as DynamicObject;
			if (dyBillType != null)
			{
				string billType = dyBillType["Id"].ToString();
				if (billType == "5681f62ca7c609") //打单返利
				{
					UpdatePushStatus(isDel: 0);
				}
			}

		}

		///<summary>
		///页面初始化绑定数据后事件
		///</summary>
		public override void AfterBindData(EventArgs e)
		{
			base.AfterBindData(e);
			// The baseline is 0 for a new bill, so its first save adds the whole payment total. An
			// opened bill starts from its current total.
			savedAmount = this.View.OpenParameter.Status == OperationStatus.ADDNEW ? 0 : Convert.ToDecimal(this.View.Model.GetValue("FPAYTOTALAMOUNTFOR_H"));
		}


		private void UpdatePushStatus(int isDel)
		{
			// The source bill number is read from row 0 of FSRCBILLNO.
			string sourceBillNo = this.View.Model.GetValue("FSRCBILLNO", 0).ToString();
			string sql = @"select SUM(t1.FCONAMOUNT) as FCONAMOUNT,SUM(t1.FPressAmount) as FPressAmount,SUM(t1.FPressRate) as FPressRate,SUM(t1.FConPressAmount) as FConPressAmount,t.FRETURNTYPE from NORTEDOR_LS_T_RPSTATEMENT t inner join NORTEDOR_LS_T_RPSTATEMENTENTRY t1 on t.FID = t1.FID where t.FBILLNO = @BillNo group by t.FRETURNTYPE";
			var statementData = DBUtils.ExecuteDynamicObject(this.Context, sql, null, null, CommandType.Text, new SqlParam("@BillNo", KDDbType.String, sourceBillNo));
			if (statementData != null && statementData.Count > 0)
			{
				decimal conAmount = Convert.ToDecimal(statementData[0]["FCONAMOUNT"]);
				// C when the summed confirmed amount is 0, N otherwise.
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
				{ 	//返现返利、已拆分返利、已核销返利=4、返利欠款退款
					decimal pressAmt = Convert.ToDecimal(statementData[0]["FPressAmount"]);
					decimal pressRate = Convert.ToDecimal(statementData[0]["FPressRate"]);
					decimal conPressAmt = Convert.ToDecimal(statementData[0]["FConPressAmount"]);
					// The expected press amount uses the negated confirmed amount. With FCONAMOUNT
					// −2000 and rate 3 it is 60, so if FConPressAmount is already 60 and equals
					// FPressAmount, no entry is changed.
					if (conPressAmt != pressAmt || (-conAmount * pressRate / 100) != conPressAmt)
					{
						String updateSql;
						decimal amt = Convert.ToDecimal(this.View.Model.GetValue("FPAYTOTALAMOUNTFOR_H"));
						if (isDel == 1)
						{
							// Only the entry with the lowest FSEQ on the statement receives the
							// change.
							updateSql = "update NORTEDOR_LS_T_RPSTATEMENTENTRY set FConPressAmount = FConPressAmount-@Amount where FEntryID in (select top 1 t1.FEntryID from NORTEDOR_LS_T_RPSTATEMENTENTRY t1 inner join NORTEDOR_LS_T_RPSTATEMENT t on t.FID = t1.FID where t.FBILLNO=@BillNo order by t1.FSEQ)";
						}
						else
						{
							updateSql = "update NORTEDOR_LS_T_RPSTATEMENTENTRY set FConPressAmount = FConPressAmount+@Amount where FEntryID in (select top 1 t1.FEntryID from NORTEDOR_LS_T_RPSTATEMENTENTRY t1 inner join NORTEDOR_LS_T_RPSTATEMENT t on t.FID = t1.FID where t.FBILLNO=@BillNo order by t1.FSEQ)";
						}

						// Delete removes the full total. A save adds the change since the
						// baseline: 800 on a first save of 800, then −100 when resaved at 700.
						SqlParam param = new SqlParam("@Amount", KDDbType.Decimal, isDel == 1 ? amt : amt - savedAmount);
						List<SqlParam> paramList = new List<SqlParam> { param, new SqlParam("@BillNo", KDDbType.String, sourceBillNo) };
					 	DBUtils.Execute(this.Context, updateSql, paramList);
						// Moves the baseline to the total just applied.
						savedAmount = amt;

					}
				}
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
			// Only a successful delete reverses the amount, passing isDel 1.
			if (e.Operation.Operation == "Delete" && e.OperationResult.IsSuccess)
			{
				DynamicObject dyBillType = this.View.Model.GetValue("FBillTypeID") as DynamicObject;
				if (dyBillType != null)
				{
					string billType = dyBillType["Id"].ToString();
					if (billType == "5681f62ca7c609") //付款单
					{
						UpdatePushStatus(isDel: 1);
					}
				}
			}
		}

		public override void BeforeF7Select(BeforeF7SelectEventArgs e)
		{
			base.BeforeF7Select(e);
			if (!NORTEDOR.K3.RI.Core.Utils.ReflectUtil.GetSysparamValue(this.Context))
			{
				return;
			}
		}
	}
}
