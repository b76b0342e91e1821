/*
 * Sets FBillDate on each source row to the current time whenever this conversion fetches source
 * data. In the normal source-data path it also reads the statement header and entries for that
 * row's FID. When the return type is "4", it rewrites FConAmount from the first returned entry's
 * cash or rate. Both handlers store the collection they just processed in docSource, and
 * AfterConvert does nothing.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using System;
using System.ComponentModel;
using System.Data;
using System.Text;

namespace NORTEDOR.K3.RI.REBATE.Business.PlugIn
{
    [Description("供应商返利结算单下推其他应付单转换插件")]
    public class NORTEDOR_LS_RPStatementConvertOtherPayable : AbstractConvertPlugIn
    {

        /// <summary>
        /// Replaced by each source-data handler with the collection that handler received.
        /// </summary>
        DynamicObjectCollection docSource;

        public override void AfterConvert(AfterConvertEventArgs e)
        {
        }

        public override void OnGetDrawSourceData(GetDrawSourceDataEventArgs e)
        {
            base.OnGetDrawSourceData(e);
            docSource = e.SourceData;
            foreach (var src in docSource) src["FBillDate"] = DateTime.Now;
        }

        public override void OnGetSourceData(GetSourceDataEventArgs e)
        {
            base.OnGetSourceData(e);
            docSource = e.SourceData;
            foreach (var src in docSource)
            {
                src["FBillDate"] = DateTime.Now;

                StringBuilder sql = new StringBuilder();
                sql.AppendLine("select t0.FRETURNTYPE,t1.FRETURNCASH,t1.FRETURNCASHRATE,t1.FPRESSAMOUNT,t1.FPRESSRATE from NORTEDOR_LS_T_RPSTATEMENT t0 ");
                sql.AppendLine(" inner join NORTEDOR_LS_T_RPSTATEMENTENTRY t1 on t0.FID = t1.FID where t1.FID = @FID");
                // The row's FID is converted to Int64 to match the parameter, which limits the
                // query to that statement.
                SqlParam fidParam = new SqlParam("@FID", KDDbType.Int64, Convert.ToInt64(src["FID"]));
                DynamicObjectCollection rows = DBUtils.ExecuteDynamicObject(this.Context, sql.ToString(), null, null, CommandType.Text, fidParam);
                if (rows != null && rows.Count > 0)
                {
                    // Only the first joined row is read, so when a statement has several entries,
                    // the first entry's cash and rate decide the amount.
                    string returnType = rows[0]["FRETURNTYPE"].ToString();
                    decimal amount = Convert.ToDecimal(rows[0]["FRETURNCASH"]);
                    decimal rate = Convert.ToDecimal(rows[0]["FRETURNCASHRATE"]);
                    if (returnType == "4")//现金返利
                    {
                        if (amount > 0)
                        {
                            src["FConAmount"] = amount;
                        }
                        else
                        {
                            // With no positive fixed cash, the existing amount is scaled as a
                            // percentage: 1000 at rate 5 gives 50.
                            src["FConAmount"] = Convert.ToDecimal(src["FConAmount"]) * rate / 100;
                        }
                    }
                }
            }
        }

    }
}
