@echo off
rem The screen recorder that App.ScreenRecording.cs's StartRecording runs: ffmpeg.exe (beside the program)
rem records the desktop and the audio device %2 into the file %1 until "q" comes on its input.
rem %3, when given, is one display's width:height:left:top; without it every display is recorded.
setlocal
set AREA=
if not "%~3"=="" for /f "tokens=1-4 delims=:" %%a in ("%~3") do set AREA=-offset_x %%c -offset_y %%d -video_size %%ax%%b
"%~dp0ffmpeg.exe" -y -f gdigrab -framerate 15 %AREA% -i desktop -f dshow -i audio="%~2" -c:v libx264 -preset ultrafast -pix_fmt yuv420p "%~1"
