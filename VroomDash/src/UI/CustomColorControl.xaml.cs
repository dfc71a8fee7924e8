/*
 * A WPF user control that edits one hex color string stored on the plugin's settings object. A
 * color arrives either from a Windows Forms color dialog or from text typed into HexColorTextBox,
 * checked when the box loses focus. Either way the text is written by reflection to the settings
 * property whose name is held in the text box's Tag, the plugin's SaveSettings is called, and the
 * ColorPreview border is repainted. Both entry points stop early when Plugin or its Settings is
 * null.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VroomDash.Core;
using MediaColor = System.Windows.Media.Color;
using DrawingColorDialog = System.Windows.Forms.ColorDialog;
using MediaColorConverter = System.Windows.Media.ColorConverter;

namespace VroomDash.UI
{
    /// <summary>
    /// 配色入力用のユーザーコントロール
    /// </summary>
    public partial class CustomColorControl : UserControl
    {
        //===============================================
        // 依存関係プロパティ
        //===============================================
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(CustomColorControl));

        // プラグインのインスタンスを保持
        public Core.VroomDash Plugin
        {
            get => GetValue(PluginProperty) as Core.VroomDash;
            set => SetValue(PluginProperty, value);
        }
        public static readonly DependencyProperty PluginProperty = DependencyProperty.Register(nameof(Plugin), typeof(Core.VroomDash), typeof(CustomColorControl));

        // どの色プロパティ（例: "CustomColor1"）を編集するかを指定する
        public string CustomColorPropertyName
        {
            get => GetValue(CustomColorPropertyNameProperty).ToString();
            set => SetValue(CustomColorPropertyNameProperty, value);
        }
        /// <summary>
        /// The registered default is an empty string, so the getter returns "" rather than null
        /// when no name has been assigned.
        /// </summary>
        public static readonly DependencyProperty CustomColorPropertyNameProperty = DependencyProperty.Register(nameof(CustomColorPropertyName), typeof(string), typeof(CustomColorControl), new FrameworkPropertyMetadata(String.Empty));
        //===============================================

        public CustomColorControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// [カラーパレット] ボタンがクリックされた時の処理
        /// </summary>
        private void ColorPick_Click(object sender, RoutedEventArgs e)
        {
            // SaveColorFromTextBox reads Plugin.Settings without a null check of its own, so this
            // guard is what keeps that path from running without settings.
            if (this.Plugin?.Settings == null) return; // 設定がなければ何もしない

            OpenColorDialog();
        }

        /// <summary>
        /// カラーダイアログを開いて色を選択させるメソッド
        /// </summary>
        private void OpenColorDialog()
        {
            DrawingColorDialog dialog = new DrawingColorDialog
            {
                FullOpen = true,
                Color = System.Drawing.Color.White // 初期値
            };
            // The current text may be any string the media ColorConverter accepts; only its RGB
            // channels reach the dialog, so any alpha is dropped. If parsing fails, the dialog
            // keeps its white starting color.
            try
            {
                // 既存の色をダイアログに反映
                var mediaColor = (MediaColor)MediaColorConverter.ConvertFromString(this.HexColorTextBox.Text);
                dialog.Color = System.Drawing.Color.FromArgb(mediaColor.R, mediaColor.G, mediaColor.B);
            }
            catch { /* パース失敗は無視 */ }


            // On OK the chosen color is formatted as uppercase #RRGGBB, e.g. R=255, G=128, B=0
            // gives "#FF8000", which is then saved and previewed.
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // 新しい色をTextBoxに設定
                this.HexColorTextBox.Text = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";

                // 変更を保存
                SaveColorFromTextBox();
                // プレビューを更新
                SetPreviewColor(this.HexColorTextBox.Text);
            }
        }

        /// <summary>
        /// TextBox の値を Plugin 設定に直接保存するメソッド
        /// </summary>
        private void SaveColorFromTextBox()
        {
            // The target property name comes from the text box's Tag; with no string Tag, nothing
            // is written and SaveSettings is not called.
            string? propertyName = this.HexColorTextBox.Tag as string;
            if (string.IsNullOrEmpty(propertyName)) return;

            // The lookup is by exact public property name; if no such property exists, the
            // settings are left unchanged and not saved.
            PropertyInfo? pInfo = this.Plugin.Settings.GetType().GetProperty(propertyName);
            if (pInfo != null)
            {
                // Settings オブジェクトのプロパティを直接変更
                pInfo.SetValue(this.Plugin.Settings, this.HexColorTextBox.Text);

                // コアプラグインの保存処理を呼び出す
                this.Plugin.SaveSettings();
            }
        }

        /// <summary>
        /// Border のプレビュー色を設定するメソッド
        /// </summary>
        private void SetPreviewColor(string hex)
        {
            try
            {
                // Any string the converter rejects leaves the preview transparent instead of
                // throwing.
                this.ColorPreview.Background = new SolidColorBrush((MediaColor)MediaColorConverter.ConvertFromString(hex));
            }
            catch
            {
                this.ColorPreview.Background = new SolidColorBrush(Colors.Transparent);
            }
        }

        /// <summary>
        /// テキストボックスのフォーカスが外れたときに色を検証・保存する
        /// </summary>
        private void ColorTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (this.Plugin?.Settings == null) return;

            // Typed input is normalised before validation, e.g. " ff8000 " becomes "#ff8000",
            // passes the check, and is stored as "#FF8000".
            string hexColor = this.HexColorTextBox.Text.Trim();
            if (!hexColor.StartsWith("#"))
            {
                hexColor = "#" + hexColor;
            }

            if (IsValidHexColor(hexColor))
            {
                this.HexColorTextBox.Text = hexColor.ToUpper();
                SaveColorFromTextBox();
                SetPreviewColor(hexColor); // プレビューも更新
            }
            else
            {
                // エラー時は元の値に戻す
                string? propertyName = this.HexColorTextBox.Tag as string;
                // Invalid input is replaced by the value currently stored in settings, or
                // "#FFFFFF" when that value is null or not a string; without a Tag or a matching
                // property, the invalid text stays in the box.
                if (!string.IsNullOrEmpty(propertyName))
                {
                    PropertyInfo? pInfo = this.Plugin.Settings.GetType().GetProperty(propertyName);
                    if (pInfo != null)
                    {
                        this.HexColorTextBox.Text = pInfo.GetValue(this.Plugin.Settings) as string ?? "#FFFFFF";
                        SetPreviewColor(this.HexColorTextBox.Text); // プレビューを元に戻す
                    }
                }
            }
        }

        /// <summary>
        /// HEX色文字列が有効かどうかを判定するメソッド
        /// </summary>
        private bool IsValidHexColor(string hex)
        {
            // The length of 7 accepts only the #RRGGBB form, so "#FFF" and "#FF8000FF" are
            // rejected even though the converter could parse them.
            if (string.IsNullOrEmpty(hex) || !hex.StartsWith("#") || hex.Length != 7)
                return false;

            try
            {
                // The conversion then rejects non-hex characters, such as "#GG0000", that pass the
                // length check.
                MediaColorConverter.ConvertFromString(hex);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
