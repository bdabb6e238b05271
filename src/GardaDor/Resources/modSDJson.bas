Option Compare Database
Option Explicit

' JSON helpers of the OpenAI class clsSDOpenAI

' The text as a JSON string literal
Public Function JsonEscape(ByVal sText As String) As String
    Dim sResult As String
    sResult = Replace(sText, "\", "\\")
    sResult = Replace(sResult, """", "\""")
    sResult = Replace(sResult, vbCrLf, "\n")
    sResult = Replace(sResult, vbCr, "\n")
    sResult = Replace(sResult, vbLf, "\n")
    sResult = Replace(sResult, vbTab, "\t")
    JsonEscape = """" & sResult & """"
End Function

' The string value of the first "sKey" in the JSON text, unescaped
Public Function JsonGetString(ByVal sJson As String, ByVal sKey As String) As String
    Dim lPos As Long
    Dim sChar As String
    Dim sResult As String
    lPos = InStr(1, sJson, """" & sKey & """")
    If lPos = 0 Then Exit Function
    lPos = InStr(lPos + Len(sKey) + 2, sJson, ":")
    lPos = InStr(lPos, sJson, """") + 1
    Do While lPos <= Len(sJson)
        sChar = Mid$(sJson, lPos, 1)
        If sChar = "\" Then
            lPos = lPos + 1
            Select Case Mid$(sJson, lPos, 1)
                Case "n": sResult = sResult & vbCrLf
                Case "t": sResult = sResult & vbTab
                Case "r"
                Case "u"
                    sResult = sResult & ChrW$(CLng("&H" & Mid$(sJson, lPos + 1, 4)))
                    lPos = lPos + 4
                Case Else: sResult = sResult & Mid$(sJson, lPos, 1)
            End Select
        ElseIf sChar = """" Then
            Exit Do
        Else
            sResult = sResult & sChar
        End If
        lPos = lPos + 1
    Loop
    JsonGetString = sResult
End Function
