Option Compare Database
Option Explicit

Private Const VAT_RATE As Double = 0.19

' Gross total of an order line
Public Function OrderTotal(ByVal dblPrice As Double, ByVal lngQuantity As Long) As Double
    Dim dblNet As Double
    dblNet = dblPrice * lngQuantity
    OrderTotal = RoundAmount(dblNet * (1 + VAT_RATE))
End Function

Public Sub ShowTotal()
    ' The text comes from FormatAmount
    MsgBox "Summe: " & Format(OrderTotal(12.5, 3), "0.00")
End Sub
