@echo off
rem The screen recorder without sound that App.ScreenRecording.cs's StartRecording runs when no audio device
rem is found: ffmpeg.exe (beside the program) records the desktop into the file %1 until "q" comes on
rem its input. %2, when given, is one display's width:height:left:top; without it every display.
setlocal
set AREA=
if not "%~2"=="" for /f "tokens=1-4 delims=:" %%a in ("%~2") do set AREA=-offset_x %%c -offset_y %%d -video_size %%ax%%b
"%~dp0ffmpeg.exe" -y -f gdigrab -framerate 15 %AREA% -i desktop -c:v libx264 -preset ultrafast -pix_fmt yuv420p "%~1"
