Option Compare Database
Option Explicit

Public Function RoundAmount(ByVal dblAmount As Double) As Double
    RoundAmount = Round(dblAmount, 2)
End Function

Public Function FormatAmount(ByVal dblAmount As Double) As String
    FormatAmount = Format(dblAmount, "0.00") & " EUR"
End Function
