/*
 * Modal dialog that shows the fixed agreement text and reports the choice through both UserAgreed
 * and DialogResult; startup continues only when both are true.
 */
using System.Windows;

namespace MyAPP
{
    public partial class AgreementWindow : Window
    {
        /// <summary>
        /// Shown as-is in the window's text block on construction; nothing in the code reads or
        /// parses it.
        /// </summary>
        private const string AgreementContent = @"生效日期：2026年3月10日

欢迎使用本软件。使用本软件即表示您已阅读、理解并同意受本协议约束。若不同意，请勿安装或使用本软件。

一、协议的接受与变更
1. 本协议是您与本软件开发者之间关于本软件使用所订立的协议。
2. 我们有权根据需要修改本协议条款，修改后的协议将在软件内或发布渠道公布；若您继续使用本软件，即视为接受修改后的协议。

二、软件许可与使用范围
1. 本软件仅供您个人或单位在合法范围内使用，用于 PDF 的合并、拆分、提取页面、删除页面等本地文档处理。
2. 您不得对本软件进行反编译、反汇编、破解、出租、再许可或用于任何商业再分发，除非获得我们书面同意。
3. 本软件可能随版本更新而增加或调整功能，具体以实际发布版本为准。

三、用户义务与禁止行为
1. 您应保证使用本软件处理的内容不侵犯他人知识产权、隐私权及其他合法权益，且不违反法律法规。
2. 禁止利用本软件处理或传播违法、违规、侵权或有害信息；因您使用本软件产生的法律责任由您自行承担。

四、免责声明
1. 本软件按“现状”提供，我们不对软件能否满足您的特定需求、不中断或无错误作出任何明示或默示保证。
2. 您使用本软件处理文件所产生的任何数据丢失、损坏或后果，我们除法律明确规定外不承担责任。建议您重要文件事先备份。
3. 因不可抗力、网络、系统环境或您不当操作等导致无法使用或数据异常的，我们不承担责任。

五、隐私与数据
1. 本软件在您设备本地处理 PDF 文件，我们不会主动收集、上传或存储您的 PDF 文件内容。
2. 为提供授权验证、软件更新与技术支持，本软件在您使用过程中可能会向我们的服务器发送以下信息：您设备的计算机名、本软件的应用版本号、设备或安装的唯一标识（GUID）以及您所使用的授权/序列号相关信息。上述信息仅用于身份识别、授权校验与问题排查，我们不会将其用于其他目的或向无关第三方提供。传输均采用加密方式。
3. 除上述情形外，以“仅本地处理、不上传文件”为原则。如您不同意我们收集上述信息，可能影响授权验证或更新等功能的正常使用。

六、协议终止
1. 您可随时停止使用并卸载本软件。
2. 若您违反本协议，我们有权终止您使用本软件的权利，且无需事先通知。

七、其他
1. 本协议适用中华人民共和国法律（不包括冲突法）；如有争议，以我们所在地有管辖权的法院为准。
2. 本协议条款部分无效不影响其余条款效力。
3. 如有疑问，可通过 support@mail.example 与我们联系。";

        /// <summary>
        /// True only after the agree button; closing the window any other way leaves it at its
        /// default of false.
        /// </summary>
        public bool UserAgreed { get; private set; }

        public AgreementWindow()
        {
            InitializeComponent();
            AgreementText.Text = AgreementContent;
        }

        private void BtnAgree_Click(object sender, RoutedEventArgs e)
        {
            UserAgreed = true;
            DialogResult = true;
            Close();
        }

        private void BtnDisagree_Click(object sender, RoutedEventArgs e)
        {
            // Both flags are set false, so the caller treats this the same as closing the window.
            UserAgreed = false;
            DialogResult = false;
            Close();
        }
    }
}
