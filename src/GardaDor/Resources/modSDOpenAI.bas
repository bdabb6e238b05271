Option Compare Database
Option Explicit

' OpenAI in Access VBA, e.g. =AskOpenAI("Fasse zusammen: " & [Bemerkung])

Public Const OPENAI_API_KEY As String = ""

Public Function AskOpenAI(ByVal sPrompt As String, Optional ByVal sModel As String = "gpt-3.5-turbo") As String
    Dim oOpenAI As clsSDOpenAI
    Set oOpenAI = New clsSDOpenAI
    oOpenAI.ApiKey = OPENAI_API_KEY
    oOpenAI.Model = sModel
    AskOpenAI = oOpenAI.Chat(sPrompt)
End Function
