/*
 * A conversion plugin that pushes supplier rebate statements into rebate pay bills. When source
 * data is fetched it sets each row's bill date to now. It then looks up the statement's return
 * type and press amount and rate, and stores the return type by statement FID. For return type "4"
 * it replaces the contract amount with the press amount, or with a percentage of it. AfterConvert
 * then gives each generated pay bill one entry row holding that amount, negated unless the return
 * type is "4" or missing. docSource carries the source rows from the fetch event to AfterConvert,
 * so the fetch must run first.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Transactions;

namespace NORTEDOR.K3.RI.REBATE.Business.PlugIn
{
    /// <summary>
    /// 供应商返利结算单下推返利付款单
    /// </summary>
    [Description("供应商返利结算单下推返利付款单")]
    public class RPStatementConvertPayBill : AbstractConvertPlugIn
    {
        /// <summary>
        /// Set by whichever source-data event runs; if neither ran, AfterConvert leaves the
        /// generated bills unchanged.
        /// </summary>
        private DynamicObjectCollection docSource;
        /// <summary>
        /// Keyed by statement FID; filled only by OnGetSourceData, so the draw path leaves it
        /// empty.
        /// </summary>
        private Dictionary<long, string> _returnTypes = new Dictionary<long, string>();//每张结算单的返利类型

        public override void AfterConvert(AfterConvertEventArgs e)
        {
            if (docSource != null)
            {
                var result = e.Result.FindByEntityKey("FBillHead");
                foreach (var billResult in result)
                {
                    //每张付款单取其来源结算单的行
                    var row = docSource.First(d => Convert.ToString(d["FBillNo"]) == Convert.ToString(billResult.DataEntity["FSRCBILLNO"]));
                    string returnType;
                    // A statement with no cached type leaves returnType null, which falls to the
                    // positive branch.
                    _returnTypes.TryGetValue(Convert.ToInt64(row["FID"]), out returnType);
                    var expenses = (billResult.DataEntity["PAYBILLENTRY"] as DynamicObjectCollection);
                    // Any entry rows made by the conversion mapping are discarded; the single row
                    // built below replaces them.
                    expenses.Clear();

                    var entityPayExpense = e.TargetBusinessInfo.GetEntity("FPAYBILLENTRY");
                    DynamicObject payExpense = new DynamicObject(entityPayExpense.DynamicObjectType);
                    // Example: FConAmount 500 with return type "1" fills all six amount fields
                    // with -500; type "4" or no type gives 500.
                    if (!string.IsNullOrEmpty(returnType) && returnType != "4")
                    {
                        payExpense["PAYTOTALAMOUNTFOR"] = 0 - Convert.ToDecimal(row["FConAmount"]);
                        payExpense["PAYTOTALAMOUNT"] = 0 - Convert.ToDecimal(row["FConAmount"]);
                        payExpense["SETTLEPAYAMOUNTFOR"] = 0 - Convert.ToDecimal(row["FConAmount"]);
                        payExpense["SETTLEPAYAMOUNT"] = 0 - Convert.ToDecimal(row["FConAmount"]);
                        payExpense["REALPAYAMOUNTFOR"] = 0 - Convert.ToDecimal(row["FConAmount"]);
                        payExpense["REALPAYAMOUNT"] = 0 - Convert.ToDecimal(row["FConAmount"]);
                        expenses.Add(payExpense);

                        // Sequence 1, since this is the bill's only entry row.
                        entityPayExpense.SeqDynamicProperty.SetValue(payExpense, 1);
                    }
                    else
                    {
                        payExpense["PAYTOTALAMOUNTFOR"] = Convert.ToDecimal(row["FConAmount"]);
                        payExpense["PAYTOTALAMOUNT"] = Convert.ToDecimal(row["FConAmount"]);
                        payExpense["SETTLEPAYAMOUNTFOR"] = Convert.ToDecimal(row["FConAmount"]);
                        payExpense["SETTLEPAYAMOUNT"] = Convert.ToDecimal(row["FConAmount"]);
                        payExpense["REALPAYAMOUNTFOR"] = Convert.ToDecimal(row["FConAmount"]);
                        payExpense["REALPAYAMOUNT"] = Convert.ToDecimal(row["FConAmount"]);
                        expenses.Add(payExpense);

                        entityPayExpense.SeqDynamicProperty.SetValue(payExpense, 1);
                    }
                }
            }
        }
        public override void OnGetDrawSourceData(GetDrawSourceDataEventArgs e)
        {
            base.OnGetDrawSourceData(e);
            // The draw path only resets the date and does no return-type lookup, so AfterConvert
            // uses positive amounts for these bills.
            docSource = e.SourceData;
            //修改日期
            foreach (var src in docSource) src["FBillDate"] = DateTime.Now;
        }

        public override void OnGetSourceData(GetSourceDataEventArgs e)
        {
            base.OnGetSourceData(e);
            docSource = e.SourceData;
            foreach (var src in docSource)
            {
                //修改日期
                src["FBillDate"] = DateTime.Now;

                // Default is the negated contract amount; type "4" overwrites it below with a
                // positive value.
                src["FRPAmount"] = 0 - Convert.ToDecimal(src["FConAmount"]);
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                builder.AppendLine(@"select t0.FRETURNTYPE,t1.FRETURNCASH,t1.FRETURNCASHRATE,t1.FPRESSAMOUNT,t1.FPRESSRATE from NORTEDOR_LS_T_RPSTATEMENT t0 ");
                builder.AppendLine(string.Format(@" inner join NORTEDOR_LS_T_RPSTATEMENTENTRY t1 on t0.FID = t1.FID where t1.FID = {0}", Convert.ToInt64(src["FID"])));

                // Only the first row of the statement's entries is read for return type, press
                // amount and press rate.
                DynamicObjectCollection doc = DBUtils.ExecuteDynamicObject(this.Context, builder.ToString());
                if (doc != null && doc.Count > 0)
                {
                    string returnType = doc[0]["FRETURNTYPE"].ToString();
                    this._returnTypes[Convert.ToInt64(src["FID"])] = returnType;
                    //压差
                    decimal pressAmount = Convert.ToDecimal(doc[0]["FPRESSAMOUNT"]);
                    decimal pressRate = Convert.ToDecimal(doc[0]["FPRESSRATE"]);

                    if (returnType == "4")//返利类型为换货时，付款金额=压差金额，总金额=压差金额
                    {
                        if (pressAmount > 0)//结算单上压差金额大于0，则使用压差金额
                        {
                            src["FRPAmount"] = pressAmount;
                            src["FConAmount"] = pressAmount;
                        }
                        else
                        {
                            // FRPAmount is computed from the unscaled FConAmount before the next
                            // line overwrites it. Example: 1000 at rate 5 gives 50 for both, since
                            // 1000 × 5 / 100 = 50; swapping the two lines would make FRPAmount
                            // 2.5.
                            src["FRPAmount"] = Convert.ToDecimal(src["FConAmount"]) * pressRate / 100;
                            src["FConAmount"] = Convert.ToDecimal(src["FConAmount"]) * pressRate / 100;
                        }
                        
                    }
                }
            }
        }
    }
}
