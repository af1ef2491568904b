#!/bin/sh
echo "Sample Game Preview 1.3.0-preview.2"
