; Cove's installer engine. Cove-Setup-x64.exe writes it to install.exe and runs it as
; install.exe /S [/COVEUPDATE] [/DESKTOP=0|1] in a temporary working folder, where it writes
; its progress (plain digits, 0 to 100) to the file "progress". It exits 0 on success.
; makensis -DSOURCE=<Cove.exe's build output folder> -DOUTFILE=<engine.exe> engine.nsi
Target amd64-unicode
Name "Cove"
OutFile "${OUTFILE}"
SilentInstall silent
RequestExecutionLevel user
SetCompressor /SOLID lzma
InstallDir "$LOCALAPPDATA\Programs\Cove"
!include FileFunc.nsh

!macro Progress value
  FileOpen $9 "$EXEDIR\progress" w
  FileWrite $9 "${value}"
  FileClose $9
!macroend

Section
  !insertmacro Progress 5
  SetOverwrite try
  SetOutPath "$INSTDIR"
  !insertmacro Progress 10
  ClearErrors
  File /r /x *.pdb "${SOURCE}*"
  IfErrors 0 +3
    SetErrorLevel 2
    Quit
  !insertmacro Progress 80
  ClearErrors
  CreateShortCut "$SMPROGRAMS\Cove.lnk" "$INSTDIR\Cove.exe"
  IfErrors 0 +3
    SetErrorLevel 3
    Quit
  ${GetParameters} $R0
  ClearErrors
  ${GetOptions} $R0 "/DESKTOP=" $R1
  StrCmp $R1 "1" 0 +2
    CreateShortCut "$DESKTOP\Cove.lnk" "$INSTDIR\Cove.exe"
  StrCmp $R1 "0" 0 +2
    Delete "$DESKTOP\Cove.lnk"
  !insertmacro Progress 100
  SetErrorLevel 0
SectionEnd
