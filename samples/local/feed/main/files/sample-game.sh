#!/bin/sh
echo "Sample Game 1.2.0"
