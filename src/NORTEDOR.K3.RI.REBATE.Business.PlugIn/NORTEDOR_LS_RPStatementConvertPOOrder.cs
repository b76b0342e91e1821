/*
 * Sets FBillDate on every source row to the current time in both source-data events of the
 * conversion, leaving amounts untouched. The last fetched collection is kept in docSource, and
 * AfterConvert is empty.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using System;
using System.ComponentModel;

namespace NORTEDOR.K3.RI.REBATE.Business.PlugIn
{
    [Description("供应商返利结算单下推采购订单单据转换插件")]
    public class NORTEDOR_LS_RPStatementConvertPOOrder : AbstractConvertPlugIn
    {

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

        /// <summary>
        /// Repeats the draw-path date stamping, so the date is set whichever way the source rows
        /// are fetched.
        /// </summary>
        public override void OnGetSourceData(GetSourceDataEventArgs e)
        {
            base.OnGetSourceData(e);
            docSource = e.SourceData;
            foreach (var src in docSource) src["FBillDate"] = DateTime.Now;
        }

    }
}
