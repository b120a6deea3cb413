@echo off
rem Repairs the Winsock LSP catalog; takes effect after a restart.
netsh winsock reset
