namespace rallezo.Domain.Entities
{
    /// <summary>購入誘導ダイアログ の結果を表します。</summary>
    public enum PurchaseDialogResult
    {
        /// <summary>[購入ページへ] ボタンが押された場合</summary>
        Activate,
        /// <summary>[閉じる] ボタンが押された場合</summary>
        Close
    }
}
