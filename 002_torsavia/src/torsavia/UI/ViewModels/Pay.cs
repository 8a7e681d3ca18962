/*
 * View model for a payment window that shows a QR code for an order. Setting OrderUrl starts a
 * background loop that asks IShopService for the code text and checks it against the chosen
 * payment kind. It then renders the code with QRCoder into QRCodeSource and sets ShowQR, so the
 * view switches to the image. IsAliPay decides which responses are accepted, so it must be set
 * before OrderUrl. Errors the user must see go through IMessageBoxHelper on the UI thread.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using Newtonsoft.Json;
using torsavia.Abstract;
using QRCoder;
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace torsavia.UI.ViewModels
{
    [Inject(LifetimeType.InstancePerDependency, typeof(IViewModel), "torsavia.pay")]
    public class Pay : ViewModel, IPayWindow
    {
        private readonly ILogger logger;
        private readonly IMessageBus messageBus;
        private readonly IShopService shopService;
        private readonly IMessageBoxHelper messageBoxHelper;

        private string orderUrl = "";
        private bool showQR = false;
        private ImageSource qrCodeSource;

        private Window window;

        public Pay(ILoggerProvider loggerProvider, IMessageBus messageBus, IShopService shopService, IMessageBoxHelper messageBoxHelper)
        {
            logger = loggerProvider.GetLogger(GetType().Name);
            this.messageBus = messageBus;
            this.shopService = shopService;
            this.messageBoxHelper = messageBoxHelper;

            this.TitleBarDrag = new CalabashCommand(this.OnTitleBarDrag);
            this.CloseClick = new CalabashCommand(this.OnCloseClick);
        }

        /// <summary>
        /// Tries at most three times, with a 2000 ms pause after each failed attempt, so a fully
        /// failing run lasts about six seconds plus request time. With IsAliPay any non-empty
        /// response is accepted. Otherwise the response must contain the fixed marker string, and
        /// any other response is only logged.
        /// </summary>
        private void GetQRCodeStr()
        {
            Task.Run(() =>
            {
                string response = "";
                var count = 3;
                while (count > 0)
                {
                    response = shopService.RequestQRCode(this.orderUrl);
                    if (!string.IsNullOrEmpty(response))
                    {
                        if (this.IsAliPay)
                        {
                            GenerateQRCodeSource(response);
                            break;
                        }
                        else
                        {
                            if (!this.IsAliPay && response.Contains("weixin://wxpay"))
                            {
                                GenerateQRCodeSource(response);
                                break;
                            }
                            else
                            {
                                logger.Debug("二维码错误：" + response);
                            }
                        }
                    }
                    count--;
                    Thread.Sleep(2000);
                }                
                // Only the last response is checked: the message appears when it was empty. A last
                // response that was non-empty but rejected ends the loop with no code and no
                // message.
                if (string.IsNullOrEmpty(response))
                {
                    ShowMessage("发送错误，请改用支付宝支付或者联系QQ客服。");
                }
            });
        }

        /// <summary>
        /// Builds the code with the highest error-correction level and 5 pixels per module, writes
        /// it as PNG into memory and rewinds the stream so ImageSourceConverter decodes from the
        /// start. Any failure is logged, and ShowQR keeps its previous value.
        /// </summary>
        private void GenerateQRCodeSource(string qrCodeStr)
        {
            try
            {
                QRCodeGenerator qRCodeGenerator = new QRCodeGenerator();
                QRCodeData qRCodeData = qRCodeGenerator.CreateQrCode(qrCodeStr, QRCodeGenerator.ECCLevel.H);
                QRCode qRCode = new QRCode(qRCodeData);
                var codeImg = qRCode.GetGraphic(5);
                var stream = new MemoryStream();
                codeImg.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                var imageSourceConvert = new System.Windows.Media.ImageSourceConverter();
                QRCodeSource = (ImageSource)imageSourceConvert.ConvertFrom(stream);

                this.ShowQR = true;
            }
            catch (Exception ex)
            {
                var message = "GeneratePayQRCode Exception：" + ex.Message;
                logger.Error(message);
            }
        }

        /// <summary>
        /// The retry loop runs on a pool thread, so the message is marshalled to the UI thread with
        /// Dispatcher.Invoke, which blocks the loop's thread until the delegate returns.
        /// </summary>
        private void ShowMessage(string content)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.messageBoxHelper.ShowMessage(this.window, content, "提示");
            });
        }

        private void OnTitleBarDrag(object obj)
        {
            try
            {
                this.window?.DragMove();
            }
            catch { }
        }

        private void OnCloseClick(object obj)
        {
            this.window?.Close();
        }

        public Window OwnerWindow
        {
            set { this.window = value; }
        }

        [Obfuscation(Exclude = true)]
        public ICommand TitleBarDrag
        {
            get;
        }
        [Obfuscation(Exclude = true)]
        public ICommand CloseClick
        {
            get;
        }

        /// <summary>
        /// 支付URL
        /// </summary>
        public string OrderUrl
        {
            get { return this.orderUrl; }
            // Every assignment, even of the same value, starts a new request loop.
            set
            {
                this.orderUrl = value;
                GetQRCodeStr();
            }
        }
        /// <summary>
        /// 是否是支付宝支付
        /// </summary>
        [Obfuscation(Exclude = true)]
        public bool IsAliPay { get; set; }
        /// <summary>
        /// 是否显示二维码
        /// </summary>
        [Obfuscation(Exclude = true)]
        public bool ShowQR
        {
            get { return this.showQR; }
            set
            {
                this.showQR = value;
                this.TriggerPropertyChanged(nameof(ShowQR));
            }
        }
        /// <summary>
        /// 支付二维码图片
        /// </summary>
        [Obfuscation(Exclude = true)]
        public ImageSource QRCodeSource
        {
            get { return qrCodeSource; }
            set
            {
                qrCodeSource = value;
                this.TriggerPropertyChanged(nameof(QRCodeSource));
            }
        }
    }
}
