/*
 * Drives a four-step rebate calculation wizard whose pages are separate forms embedded into panels
 * of this wizard. Each step's form id, panel, page id and empty-selection warning live in
 * rpStepInfo, which is built once when the wizard first changes step. On each later step change,
 * the checked grid rows of the step being left are collected, its embedded view is closed, and the
 * next step's form is shown with those rows as its "condition". An empty selection cancels the
 * move instead. Finish collects step 4's checked rows and passes them to the service that creates
 * rebate statements.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args.WizardForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.WizardForm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using NORTEDOR.K3.RI.STORE.Contract;
using NORTEDOR.K3.RI.ServiceHelper;

namespace NORTEDOR.K3.RI.REBATE.Business.PlugIn
{
    [Description("返利计算平台--向导插件")]
    public class NORTEDOR_LS_RPMRPCountWizard : AbstractWizardFormPlugIn
    {
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            //检验特性是否开启
            NORTEDOR.K3.RI.STORE.ServiceHelper.RetailServiceHelper.CheckRetailFeature(e.Context, RetailFeatureType.General);

        }

        /// <summary>
        /// 步骤信息
        /// </summary>
        public struct StepInfo
        {
            /// <summary>
            /// 容器内步骤序号
            /// </summary>
            public int stepIndex;

            /// <summary>
            /// 打开容器的表单编号
            /// </summary>
            public string formId;

            /// <summary>
            /// 唯一标识，用于我们找到该视图
            /// </summary>
            public string pageId;

            /// <summary>
            /// 容器布局标识
            /// </summary>
            public string panelKey;

            /// <summary>
            /// 该步限制必须要输入数据或是已经生成数据的提 示信息
            /// </summary>
            public string msg;

            /// <summary>
            /// 该步骤在UI元素上呈现的参数：UI呈现时的查询条件等
            /// </summary>
            public Dictionary<string, object> param;
        }
        /// <summary>
        /// Keyed by step number 1 to 4, while the wizard's WizardIndex is 0-based. StepInfo is a
        /// struct, so changing an entry means reading it out, editing the copy and writing it back.
        /// </summary>
        Dictionary<int, StepInfo> rpStepInfo = new Dictionary<int, StepInfo>();
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);
            // Cancel, Previous and Next do nothing here; step moves are handled in
            // WizardStepChanging.
            switch (e.Key.ToUpperInvariant())
            {
                case "FCANCEL":
                    break;
                case "FPREVIOUS":
                    break;
                case "FNEXT":
                    break;
                // GetParams(4, 5) is a forward move from the last step. It returns step 4's
                // checked rows under "doc", or null after showing step 4's warning when none are
                // checked. It stores nothing, because 5 is not below 5.
                case "FFINISH":
                    //最后一步数据统一保存  数据完成按钮完成业务过程：创建返利结算单
                    CreateToRPStatements(this.GetParams(4, 5));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 关闭视图
        /// </summary>
        private void CloseView(int stepIndex)
        {
            // pageId is the id the child form was shown with in ShowView, which is how GetView
            // finds the child again.
            StepInfo prevStepInfo = rpStepInfo[stepIndex];
            //获取子表单的视图对象
            var prevFrmView = this.View.GetView(prevStepInfo.pageId);
            if (prevFrmView == null)
            {
                // There is nothing to close when no view with that page id is found.
                return;
            }

            prevFrmView.Close();
            // Passes the child view's pending actions, including the close, on to the client along
            // with this view's response.
            this.View.SendDynamicFormAction(prevFrmView);
        }



        /// <summary>
        /// 生成返利结算单
        /// </summary>
        /// <param name="result">表单数据</param>
        private bool CreateToRPStatements(Dictionary<string, object> result)
        {
            // Null means GetParams found no checked rows and has already shown a warning, so no
            // statements are created.
            if (result == null) return false;

            DynamicObjectCollection doc = result["doc"] as DynamicObjectCollection;

            if (doc == null) return false;//单据体为空
            if (doc.Count() < 1) return false;

            // The whole result dictionary is passed to the service, not just the rows.
            RPMServiceHelper.CreateRPStatements(this.Context, result);
            return true;
        }

        /// <summary>
        /// 获取步骤内参数
        /// </summary>
        /// <param name="oldWizardStep">切换前的步骤序号</param>
        /// <param name="newWizardStep">切换后的步骤序号</param>
        /// <returns>步骤内参数</returns>
        private Dictionary<string, object> GetParams(int oldWizardStep, int newWizardStep)
        {
            Dictionary<string, object> returnValue = new Dictionary<string, object>();

            // A forward move (for example 2 to 3) gathers new data from the step being left. A
            // backward move (3 to 2) replays what was stored earlier for the target step.
            if (newWizardStep > oldWizardStep)
            {
                //获取下一步骤可能需要的参数
                StepInfo oldStepInfo = rpStepInfo[oldWizardStep];
                var oldFrmView = this.View.GetView(oldStepInfo.pageId);
                if (oldFrmView != null)
                {
                    DynamicObjectCollection oldDoc = oldFrmView.Model.DataObject["FEntity"] as DynamicObjectCollection;
                    //不取未选中的数据
                    DynamicObjectCollection doc = new DynamicObjectCollection(oldDoc.DynamicCollectionItemPropertyType, null);
                    // If the grid item type has no FCheckBox property, no row qualifies and the
                    // step's warning is shown. For example, 3 rows with 2 checked give a doc of 2
                    // rows.
                    DynamicPropertyCollection objproperty = oldDoc.DynamicCollectionItemPropertyType.Properties;
                    for (int i = 0; i < oldDoc.Count(); i++)
                    {
                        DynamicObject row = oldDoc[i];
                        if (objproperty.ContainsKey("FCheckBox") && Convert.ToBoolean(row["FCheckBox"]))
                        {
                            doc.Add(row);
                        }
                    }
                    if (doc.Count() < 1)
                    {
                        // Returning null makes WizardStepChanging cancel the move, or makes Finish
                        // create nothing.
                        this.View.ShowWarnningMessage(rpStepInfo[oldWizardStep].msg);
                        return null;
                    }
                    returnValue.Add("doc", doc);
                }

                // Only moves into steps 2 to 4 record a param; the Finish call GetParams(4, 5)
                // leaves the stored data as it is.
                if (newWizardStep < 5)
                {
                    StepInfo stepInfo = rpStepInfo[oldWizardStep];
                    // Step 2 keeps step 1's param, the selection its form was opened with, rather
                    // than its own selection. Every other step keeps the rows it passed on. These
                    // stored values are what a later backward move shows again.
                    stepInfo.param = oldWizardStep == 2 ? rpStepInfo[1].param : returnValue;
                    rpStepInfo[oldWizardStep] = stepInfo;
                }

                return returnValue;
            }
            else
            {
                // Going back from 3 to 2 re-shows step 2 with step 1's selection. Going back to 1
                // re-shows step 1 with its own checked rows.
                return rpStepInfo[newWizardStep].param;
            }
        }

        /// <summary>
        /// 初始化步骤信息
        /// </summary>
        private void InitStepInfo()
        {
            // Runs only while the dictionary is empty, so each step's page id stays fixed for the
            // wizard's lifetime and GetView keeps finding the embedded forms.
            if (rpStepInfo.Count() <= 0)
            {
                StepInfo stepInfo1 = new StepInfo
                {
                    stepIndex = 1,
                    formId = "CRM_LS_RPCountPolicySelect",
                    pageId = Guid.NewGuid().ToString(),
                    panelKey = "FPolicyPanel",
                    msg = ResManager.LoadKDString("请选择需要进行返利计算的政策！", "0044170030007555", SubSystemType.SCM)
                };
                rpStepInfo.Add(1, stepInfo1);
                StepInfo stepInfo2 = new StepInfo
                {
                    stepIndex = 2,
                    formId = "NORTEDOR_LS_RPCountSaleData",
                    pageId = Guid.NewGuid().ToString(),
                    panelKey = "FSaleDataPanel",
                    msg = ResManager.LoadKDString("当前条件下返利数据还没有准备，请先进行数据准备后再进行计算", "0044170030007556", SubSystemType.SCM)
                };
                rpStepInfo.Add(2, stepInfo2);
                StepInfo stepInfo3 = new StepInfo
                {
                    stepIndex = 3,
                    formId = "NORTEDOR_LS_RPCountData",
                    pageId = Guid.NewGuid().ToString(),
                    panelKey = "FCalculatePanel",
                    msg = ResManager.LoadKDString("无可计算的数据，请重新统计！", "0044170030007557", SubSystemType.SCM)
                };
                rpStepInfo.Add(3, stepInfo3);
                StepInfo stepInfo4 = new StepInfo
                {
                    stepIndex = 4,
                    formId = "NORTEDOR_LS_RPCountResult",
                    pageId = Guid.NewGuid().ToString(),
                    panelKey = "FResultConformPanel",
                    msg = ResManager.LoadKDString("返利计算结果为无返利对象需要进行返利！", "0044170030007558", SubSystemType.SCM)
                };
                rpStepInfo.Add(4, stepInfo4);
            }
        }
        /// <summary>
        /// 弹出表单
        /// </summary>
        /// <param name="stepIndex">哪一步骤步可以呈现数据</param>
        /// <param name="condition">表单数据</param>
        private void ShowView( int stepIndex, Dictionary<string, object> condition)
        {
            StepInfo stepInfo = rpStepInfo[stepIndex];
            DynamicFormShowParameter showParameter = new DynamicFormShowParameter
            {
                FormId = stepInfo.formId
            };
            showParameter.OpenStyle.TagetKey = stepInfo.panelKey;
            // Embeds the form into the step's panel instead of opening a window. The fixed page id
            // set next lets GetParams and CloseView find it again.
            showParameter.OpenStyle.ShowType = ShowType.Embbed;
            showParameter.PageId = stepInfo.pageId;
            // The step forms read this back as the "condition" custom parameter in OnInitialize;
            // step 1 receives null.
            showParameter.CustomComplexParams.Add("condition", condition);
            this.View.ShowForm(showParameter);
        }

        public override void WizardStepChanged(WizardStepChangedEventArgs e)
        {
        }

        /// <summary>
        /// 切换步骤的时候触发
        /// </summary>
        /// <param name="e">切换事件参数</param>
        public override void WizardStepChanging(WizardStepChangingEventArgs e)
        {
            //如果OldWizardStep为null （第一次）
            if (e.OldWizardStep == null)
            {
                //初始化字典
                this.InitStepInfo();

                //打开表单
                this.ShowView(1, null);

                // First entry only builds the step table and shows step 1 without a condition,
                // since there is no previous view to close.
                return;
            }

            // WizardIndex is 0-based, so adding 1 maps it to rpStepInfo keys. For example, moving
            // from index 1 to index 2 calls GetParams(2, 3).
            Dictionary<string, object> currParam = this.GetParams(e.OldWizardStep.WizardIndex + 1, e.NewWizardStep.WizardIndex + 1);//用于呈现下一步骤的数据参数

            // The old view is closed only after GetParams has read the old step's grid from it.
            if (currParam != null)
            {
                //关闭上一步骤的视图
                this.CloseView(e.OldWizardStep.WizardIndex + 1);

                //将获取的参数传递给下一步骤中
                this.ShowView(e.NewWizardStep.WizardIndex + 1, currParam);

            }
            else
            {
                // A null param, as after the empty-selection warning, cancels the move so the user
                // stays on the current step.
                e.Cancel = true;
            }
        }
    }
}
